/*
 * Drives a full OpenID Connect login against a separately started identity provider and checks
 * what comes back. Each test builds a login request for the provider's HTTP authority and picks a
 * loopback redirect URI on a free port, then runs PerformLogin. The success test keeps the default
 * launcher, so a browser is opened. The timeout test passes a launcher that ignores the URL, so no
 * redirect ever arrives.
 */
using System;
using System.IdentityModel.Tokens.Jwt;
using IdentityProvider;
using Xunit;

namespace JALMERIX.OpenIDConnect.Login.Tests
{
    // The browser is stubs/bin/xdg-open (first on PATH in ./build.sh test), reached through the shell's open.
    public sealed class LoginTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance per test, so each test gets its own provider process, which
        /// Dispose stops.
        /// </summary>
        readonly IdentityProviderProcess idp = new IdentityProviderProcess();

        public void Dispose() => idp.Dispose();

        // As 018 OidcLoginProvider.PerformLogin calls it: loopback redirect on a free port, the shell's open as browser.
        OIDCLoginResponseMessage Login(int timeoutSeconds, OIDCWebLauncher launcher = null)
        {
            var request = new OIDCLoginRequestMessage(new Uri(idp.HttpAuthority), "belrator", string.Empty, new[] { "openid", "profile", "offline_access" },
                OIDCLoginRequestMessage.LoginPrompt.Default, OIDCLoginRequestMessage.OIDCServer.Generic, "Signed in", "Failed", timeoutSeconds, string.Empty, Guid.NewGuid());
            var redirectUri = "http://127.0.0.1:" + new NetworkHelper().GetAvailablePort() + "/BelraTor/Authorize/";
            return new OIDCLogin(redirectUri, "Tests/login.token", launcher, new NullLogger(), null, null).PerformLogin(request);
        }

        [Fact]
        public void Login_ThroughBrowserAndLoopback_ReturnsTheUsersTokens()
        {
            var response = Login(60);

            Assert.Equal(OIDCLoginResponseMessage.ErrorType.None, response.Error);
            // The ID token's subject is the provider's user, and the access token's issuer must
            // equal the HTTP authority the request named.
            Assert.Equal("user", new JwtSecurityToken(response.IdentityToken).Subject);
            Assert.Equal(idp.HttpAuthority, new JwtSecurityToken(response.AccessToken).Issuer);
            Assert.True(response.AccessTokenExpiration > DateTimeOffset.Now);
        }

        [Fact]
        public void Login_WithoutRedirect_TimesOut()
        {
            // A launcher that does nothing means no browser visits the provider, so after the
            // one-second timeout the result carries ErrorType.Timeout instead of tokens.
            var response = Login(1, _ => { });

            Assert.Equal(OIDCLoginResponseMessage.ErrorType.Timeout, response.Error);
        }
    }
}
