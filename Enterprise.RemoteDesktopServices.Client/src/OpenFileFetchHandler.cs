/*
 * Reads a file id Guid and returns the current bytes of that opened file, or null when the id was
 * never registered.
 */
using System.IO;
using Enterprise.Remoting.ClientServices;

namespace Enterprise.RemoteDesktopServices.Client
{
    internal class OpenFileFetchHandler : MessageHandlerWithReturn<byte[]>
    {
        protected override byte[] DoHandle(IEnterpriseChannel channel, Stream messageData)
        {
            var id = messageData.ReadGuid();
            return OpenFileWithReturnHandler.FetchFile(id);
        }
    }
}
