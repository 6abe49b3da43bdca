/*
 * Contract for obtaining a port number through a single parameterless call.
 */
namespace JALMERIX.OpenIDConnect.Login
{
    public interface INetworkHelper
    {
        int GetAvailablePort();
    }
}
