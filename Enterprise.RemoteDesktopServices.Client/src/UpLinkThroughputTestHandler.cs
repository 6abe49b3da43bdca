/*
 * Replies with a zero-filled array whose size is the requested count times 1024; for example, 64
 * gives 65536 bytes. A negative or overflowing size throws OverflowException.
 */
namespace Enterprise.RemoteDesktopServices.Client
{
    internal class UpLinkThroughputTestHandler : XmlMessageHandlerWithReturn<int, byte[]>
    {
        protected override byte[] DoHandle(IEnterpriseChannel channel, int message)
        {
            return new byte[checked(message * 1024)]; // space allocated for meassage * 1024
        }
    }
}
