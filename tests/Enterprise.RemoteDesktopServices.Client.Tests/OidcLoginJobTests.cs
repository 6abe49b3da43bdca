/*
 * Drives the plug-in's sign-in handling end to end. Each test sends an OIDC request built by Login
 * on a new session and checks the reply's error kind and token claims. xUnit makes a new instance
 * per test, so each test starts its own identity-provider process and disposes it afterward.
 * BrowserLaunches reads the plug-in's log to tell when a browser has been opened, so a test can
 * cancel only a sign-in that is really waiting.
 */
using System;
using System.Diagnostics;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using JALMERIX.OpenIDConnect.Login;
using Xunit;
using static JALMERIX.OpenIDConnect.Login.OIDCLoginRequestMessage;

namespace Enterprise.RemoteDesktopServices.Client.Tests
{
    /// <summary>
    /// The server application's sign-in requests ("OIDC", "CANL") through the host stand-in's channel, against the
    /// identity-provider stand-in (stubs/IdentityProvider, which knows the public client "plugin"); the browser is
    /// stubs/bin/xdg-open, first on PATH in ./build.sh test. The fixed redirect listens on port 80.
    /// </summary>
    public sealed class OidcLoginJobTests : IDisposable
    {
        /// <summary>
        /// Started with "plugin" as a public client, so the default clientId signs in and any other
        /// id, such as "unknown", is refused.
        /// </summary>
        readonly IdentityProvider.IdentityProviderProcess identityProvider = new IdentityProvider.IdentityProviderProcess("--public-clients plugin");
        string authority => identityProvider.HttpAuthority;

        public void Dispose() => identityProvider.Dispose();

        /// <summary>
        /// The offline_access scope asks the provider for a refresh token for later sign-ins.
        /// requestId stays Guid.Empty unless a test must address the request with CANL.
        /// </summary>
        OIDCLoginResponseMessage Login(PluginSession session, OIDCServer serverType, LoginPrompt prompt = LoginPrompt.Login, string clientId = "plugin", int timeoutSeconds = 30, Guid requestId = default)
        {
            var request = new OIDCLoginRequestMessage(new Uri(authority), clientId, string.Empty, new[] { "openid", "profile", "offline_access" },
                prompt, serverType, "Signed in", "Failed", timeoutSeconds, string.Empty, requestId);
            return (OIDCLoginResponseMessage)session.Request<OIDCLoginRequestMessage, OIDCLoginResponseMessage>("OIDC", request);
        }

        /// <summary>
        /// Only parses the payload without checking the signature; a claim that is not a string
        /// throws InvalidCastException.
        /// </summary>
        static string Claim(string jwt, string name) => (string)new JwtSecurityToken(jwt).Payload[name];

        /// <summary>The plug-in's log lines of browsers launched for that client.</summary>
        static int BrowserLaunches(string clientId)
        {
            // The plug-in runs inside this test process, so its log file is named by this
            // process's id, and ReadWrite sharing lets it be read while the logger holds it open.
            // The trailing & keeps one id from matching a longer one that starts with it.
            var log = Path.Combine(LogService.LogsFolderPath, Process.GetCurrentProcess().Id + ".txt");
            if (!File.Exists(log)) return 0;
            using var reader = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
            return Regex.Matches(reader.ReadToEnd(), "Launch webbrowser: .*client_id=" + clientId + "&").Count;
        }

        [Fact]
        public void Oidc_RandomPortRedirect_RepliesWithTheTokens()
        {
            using var session = new PluginSession();
            var response = Login(session, OIDCServer.LanleTixIdP);

            Assert.Equal(OIDCLoginResponseMessage.ErrorType.None, response.Error);
            Assert.Equal("user", Claim(response.IdentityToken, "sub"));
            Assert.Equal(authority, Claim(response.AccessToken, "iss"));
        }

        [Fact]
        public void Oidc_FixedPort80Redirect_AndEachRequestChoosesByItsOwnServerType()
        {
            using var session = new PluginSession();
            Assert.Equal(OIDCLoginResponseMessage.ErrorType.None, Login(session, OIDCServer.Generic).Error);

            // Holding loopback port 80 makes Generic's fixed redirect fail to bind, giving
            // Exception, while the other server type uses a random port and succeeds. The earlier
            // Generic success shows the type is taken from each request.
            var port80 = new TcpListener(IPAddress.Loopback, 80);
            port80.Start();
            try
            {
                Assert.Equal(OIDCLoginResponseMessage.ErrorType.None, Login(session, OIDCServer.LanleTixIdP).Error);
                Assert.Equal(OIDCLoginResponseMessage.ErrorType.Exception, Login(session, OIDCServer.Generic).Error);
            }
            finally
            {
                port80.Stop();
            }
        }

        [Fact]
        public void Oidc_SecondSignIn_UsesTheKeptRefreshTokenWithoutBrowser()
        {
            using var session = new PluginSession();
            var first = Login(session, OIDCServer.LanleTixIdP);
            // LoginPrompt.Default lets the plug-in use the refresh token kept from the first
            // sign-in instead of opening the browser.
            var second = Login(session, OIDCServer.LanleTixIdP, LoginPrompt.Default);

            Assert.Equal(OIDCLoginResponseMessage.ErrorType.None, second.Error);
            Assert.NotEqual(first.AccessToken, second.AccessToken);
            // The same sign-in session: the provider was not visited through the browser again.
            Assert.Equal(Claim(first.IdentityToken, "sid"), Claim(second.IdentityToken, "sid"));
        }

        [Fact]
        public void PendingSignIn_EndsOnCanl_OrAfterItsTimeout()
        {
            using var session = new PluginSession();
            // The provider does not know this client: the browser stays on its error page and the sign-in waits.
            var requestId = Guid.NewGuid();
            // Waiting for the launch count to rise makes CANL arrive only once the request is
            // waiting on the browser.
            var launches = BrowserLaunches("unknown");
            var pending = Task.Run(() => Login(session, OIDCServer.Generic, clientId: "unknown", requestId: requestId));
            Assert.True(SpinWait.SpinUntil(() => BrowserLaunches("unknown") > launches, 20000));
            session.Send("CANL", requestId.ToString());
            Assert.Equal(OIDCLoginResponseMessage.ErrorType.OperationCanceled, pending.Result.Error);

            // Without CANL, the 2-second limit ends the same waiting sign-in with Timeout.
            Assert.Equal(OIDCLoginResponseMessage.ErrorType.Timeout, Login(session, OIDCServer.Generic, clientId: "unknown", timeoutSeconds: 2).Error);
        }
    }
}
