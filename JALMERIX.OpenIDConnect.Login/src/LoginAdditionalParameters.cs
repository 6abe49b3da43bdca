/*
 * Delegate that builds extra Parameters from a server kind and a login request message.
 */
using IdentityModel.Client;
using static JALMERIX.OpenIDConnect.Login.OIDCLoginRequestMessage;

namespace JALMERIX.OpenIDConnect.Login
{
    public delegate Parameters LoginAdditionalParameters(OIDCServer serverType, OIDCLoginRequestMessage loginRequestMessage);
}
