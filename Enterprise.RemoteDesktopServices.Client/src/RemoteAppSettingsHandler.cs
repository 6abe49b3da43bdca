/*
 * Applies settings the server sends for a remote app session. It registers the URL handler service
 * if not yet registered and registers the license instance when a key is given. It also stores the
 * drive-mapping timeout and the Office 365 settings on the channel. The four local functions run
 * in the order they are called at the end, and the channel settings apply only when the channel is
 * an EnterpriseChannel.
 */
using System;
using Enterprise.URLHandler;
using Enterprise.RemoteDesktopServices.MessageElements;

namespace Enterprise.RemoteDesktopServices.Client
{
    internal class RemoteAppSettingsHandler : XmlMessageHandler<RemoteAppSettingsMessage>
    {
        protected override void Handle(IEnterpriseChannel channel, RemoteAppSettingsMessage message)
        {
            void RegisterUrlHandler()
            {
                // Registers only while IsRemotingServerRegistered is false, so repeated settings
                // messages don't register another server.
                if (!URLHandlerServiceRegistration.IsRemotingServerRegistered)
                {
                    URLHandlerServiceRegistration.RegisterServer(new RemoteDesktopServicesUrlHandlerService(), null);
                }
            }

            void RegisterLicense()
            {
                if (message.licenseKey != null)
                {
                    URLHandlerServiceRegistration.RegisterInstance(
                        message.licenseKey, message.branchCode, null, "CWRDP", message.domain,
                        message.instance, null);
                }
            }

            void SetCheckDriveMappingTimeout()
            {
                var ch = channel as EnterpriseChannel;

                if (ch != null)
                {
                    // A zero or negative timeout leaves the channel's existing value unchanged.
                    if (message.TimeoutForCheckDriveMapping > TimeSpan.Zero)
                    {
                        ch.Data.TimeoutForCheckDriveMapping = message.TimeoutForCheckDriveMapping;
                    }
                }
            }

            void SetMicrosoftOffice365()
            {
                // Only a non-empty application id triggers the copy; the tenant id and fetch limit
                // are then copied as they are, even if empty or zero.
                if (!string.IsNullOrEmpty(message.applicationId))
                {
                    var ch = channel as EnterpriseChannel;

                    if (ch != null)
                    {
                        ch.Data.ApplicationId = message.applicationId;
                        ch.Data.TenantId = message.tenantId;
                        ch.Data.AttachmentEmailFetchLimit = message.attachmentEmailFetchLimit;
                    }
                }
            }

            RegisterUrlHandler();
            RegisterLicense();
            SetCheckDriveMappingTimeout();
            SetMicrosoftOffice365();
        }
    }
}
