/*
 * Answers an OIDC login request from the server by running an interactive login on the client and
 * replying later through a callback id. BeginDoHandle chooses or builds a login factory and
 * registers a cancellation source on the message channel, keyed by the request id. It then runs
 * the login on the thread pool and sends back either the result or a non-critical error with the
 * callback id, removing the cancellation source afterward. The static constructor sets the
 * process's TLS protocols before any instance is used.
 */
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using TalmeRo.Common;
using Enterprise.RemoteDesktopServices.Shared;
using JALMERIX.OpenIDConnect.Login;

namespace Enterprise.RemoteDesktopServices.Client
{
    internal class OIDCLoginHandler : XmlMessageHandlerWithReturnAsync<OIDCLoginRequestMessage, OIDCLoginResponseMessage>
    {
        /// <summary>
        /// Null when the constructor gets no argument; BeginDoHandle then builds its own factory
        /// for each request.
        /// </summary>
        private OIDCLoginFactory oidcLoginFactory;

        static OIDCLoginHandler()
        {
            ConfigureTLS();
        }

        internal OIDCLoginHandler(OIDCLoginFactory oidcLoginFactory = null)
        {
            this.oidcLoginFactory = oidcLoginFactory;
        }

        /// <summary>
        /// Returns before the login finishes, and a null request gets no reply at all.
        /// </summary>
        protected override void BeginDoHandle(IEnterpriseChannel channel, Guid callbackId, OIDCLoginRequestMessage loginRequestMessage)
        {
            if (loginRequestMessage == null)
            {
                return;
            }

            var factory = oidcLoginFactory;
            if (factory == null)
            {
                // The two listed server types get a redirect URI with a random port from the
                // shared helper; every other server type uses one fixed loopback URI with no port.
                factory = () =>
                {
                    var redirectUri =
                        loginRequestMessage.ServerType == OIDCLoginRequestMessage.OIDCServer.LanleTixIdP ||
                        loginRequestMessage.ServerType == OIDCLoginRequestMessage.OIDCServer.Hyperion
                            ? OIDCLoginShared.GetRedirectURIWithRandomPort()
                            : "http://127.0.0.1/CargowiseOne/Authorize/";

                    return GetOIDCLogin(redirectUri);
                };
            }

            // Runs on the caller's thread, so an exception here escapes BeginDoHandle instead of
            // becoming an error callback.
            var oidcLogin = factory();

            var messageChannel = (MessageChannel)channel;

            // An empty request id means the login can't be cancelled; the same check in the
            // finally block keeps the add and the remove paired.
            var cancellationToken = loginRequestMessage.RequestID != Guid.Empty
                ? messageChannel.AddCancellationTokenSource(loginRequestMessage.RequestID).Token
                : CancellationToken.None;

            Task.Run(
                () =>
                {
                    try
                    {
                        var loginResponse = oidcLogin.PerformLogin(loginRequestMessage, cancellationToken);

                        messageChannel.SendReturnCallbackMessage(callbackId, loginResponse);
                    }
                    catch (Exception exception) when (!exception.IsCriticalException())
                    {
                        // Critical exceptions are not caught, so they leave the task with no reply
                        // sent.
                        messageChannel.SendErrorReturnCallbackMessage(callbackId, exception);
                    }
                    finally
                    {
                        if (loginRequestMessage.RequestID != Guid.Empty)
                        {
                            messageChannel.RemoveCancellationTokenSource(loginRequestMessage.RequestID);
                        }
                    }
                });
        }

        protected virtual OIDCLogin GetOIDCLogin(string redirectUri)
        {
            return new OIDCLogin(
                redirectUri,
                OIDCLoginShared.RefreshTokenSubPath,
                new OIDCWebLauncher(startUrl =>
                {
                    new WebUrlHandler().Handle(startUrl);
                }),
                new Logger());
        }

        private static void ConfigureTLS()
        {
            // ServicePointManager is process-wide, so every later connection in the process, not
            // only the login, is limited to TLS 1.2 or 1.3.
            ServicePointManager.SecurityProtocol =
                SecurityProtocolType.Tls13 | SecurityProtocolType.Tls12;
        }
    }
}
