/*
 * Abstracts a channel that sends raw bytes and reports its connection state.
 */
namespace Enterprise.RemoteDesktopServices
{
    public interface IEnterpriseChannel
    {
        bool Send(byte[] data);

        bool IsConnected { get; }
    }
}
