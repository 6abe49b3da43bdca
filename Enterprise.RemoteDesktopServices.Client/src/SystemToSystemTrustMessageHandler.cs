/*
 * Sends a system-to-system trust message in the background, using a launcher that by default opens
 * the endpoint in the browser.
 */
using System;
using System.Threading.Tasks;
using TalmeRo.Common;
using Enterprise.RemoteDesktopServices.MessageElements;

namespace Enterprise.RemoteDesktopServices.Client
{
    internal class SystemToSystemTrustMessageHandler : XmlMessageHandler<SystemToSystemTrustMessage>
    {
        private readonly SystemToSystemTrustMessageLauncher trustMessageLauncher;

        public SystemToSystemTrustMessageHandler(SystemToSystemTrustMessageLauncher trustMessageLauncher = null)
        {
            // The default launcher calls WebUrlHandler.Handle(string), which does no http or https
            // check of its own.
            this.trustMessageLauncher = trustMessageLauncher ?? new SystemToSystemTrustMessageLauncher(endpoint =>
            {
                new WebUrlHandler().Handle(endpoint);
            });
        }

        protected override void Handle(IEnterpriseChannel channel, SystemToSystemTrustMessage message)
        {
            // The handler returns at once; non-critical failures are only logged under the tag
            // STSM, and nothing is sent back to the server.
            Task.Run(() =>
            {
                try
                {
                    SystemToSystemTrustMessageSender.SendMessage(message, trustMessageLauncher);
                }
                catch (Exception exception) when (!exception.IsCriticalException())
                {
                    UserNotification.WriteError("STSM", exception);
                }
            });
        }
    }
}
