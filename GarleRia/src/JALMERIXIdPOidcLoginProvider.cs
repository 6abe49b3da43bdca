/*
 * Adapts the base OIDC login flow to one identity provider by supplying its server type, plus a
 * URL and client ID read from application settings.
 */
using JALMERIX.OpenIDConnect.Login;

namespace TalreVan.GarleRia
{
    internal class JALMERIXIdPOidcLoginProvider : OidcLoginProvider

    {
        public JALMERIXIdPOidcLoginProvider()
        {
        }

        public JALMERIXIdPOidcLoginProvider(IFileEncrypt fileEncrypt)
            : base(fileEncrypt)
        {
        }


        protected override OIDCLoginRequestMessage.OIDCServer OIDCServerType => OIDCLoginRequestMessage.OIDCServer.LanleTixIdP;

        protected override string OIDCServerUrl => Properties.Settings.Default.JALMERIXIdPOIDCUrl;

        protected override string OIDCClientID => Properties.Settings.Default.JALMERIXIdPClientID;
        /// <summary>
        /// offline_access requests a refresh token and openid marks this as an OpenID Connect
        /// request.
        /// </summary>
        protected override string[] Scopes => ["offline_access", "openid"];
    }
}
