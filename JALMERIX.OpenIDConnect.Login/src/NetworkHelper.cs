/*
 * Finds a free TCP port on loopback by scanning 55000 through 55999. It skips ports the OS reports
 * as listening and tests each other port by briefly binding to it.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace JALMERIX.OpenIDConnect.Login
{
    public class NetworkHelper : INetworkHelper
    {
        public int GetAvailablePort()
        {
            // The snapshot is taken once; a port bound after it is caught by the bind attempt
            // instead.
            var activePorts = new HashSet<int>(IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Select(ep => ep.Port));
            SocketException? innerSocketException = null;

            for (var port = 55000; port < 56000; port++)
            {
                if (!activePorts.Contains(port))
                {
                    try
                    {
                        // Attempt to bind to the port
                        var listener = new TcpListener(IPAddress.Loopback, port);
                        listener.Start();
                        listener.Stop();
                        return port;
                    }
                    catch (SocketException ex)
                    {
                        // Only the last bind failure is kept, as the inner exception when the
                        // whole range fails.
                        innerSocketException = ex;
                        // Le port est déjà utilisé, continue à tester les ports suivants
                    }
                }
            }

            throw new InvalidOperationException($"No available port found in the range 55000-55999.", innerSocketException);
        }
    }
}
