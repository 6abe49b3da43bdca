/*
 * Provides the loopback sign-in redirect address, either fixed without a port or with a port taken
 * from NetworkHelper, and the relative path of the refresh-token file.
 */
using JALMERIX.OpenIDConnect.Login;
using System.IO;

namespace Enterprise.RemoteDesktopServices.Shared
{
    public static class OIDCLoginShared
    {
        public const string RedirectURI = "http://127.0.0.1/CargowiseOne/Authorize/";

        public static string RefreshTokenSubPath => Path.Combine("CargoWise Client", "refresh_token.token");

        public static string GetRedirectURIWithRandomPort()
        {
            int availablePort = new NetworkHelper().GetAvailablePort();

            return string.Format("http://127.0.0.1:{0}/CargowiseOne/Authorize/", availablePort);
        }
    }
}
