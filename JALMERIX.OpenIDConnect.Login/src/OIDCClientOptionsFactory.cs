/*
 * Delegate that builds OidcClientOptions from a server kind and a login request message.
 */
using IdentityModel.OidcClient;
using static JALMERIX.OpenIDConnect.Login.OIDCLoginRequestMessage;

namespace JALMERIX.OpenIDConnect.Login
{
    public delegate OidcClientOptions OIDCClientOptionsFactory(OIDCServer serverType, OIDCLoginRequestMessage loginRequestMessage);
}
