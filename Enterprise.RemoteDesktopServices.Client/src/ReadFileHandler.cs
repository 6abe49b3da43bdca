/*
 * Returns all the bytes of the client file whose path is the message text; read errors are not
 * caught here.
 */
using System.IO;

namespace Enterprise.RemoteDesktopServices.Client
{
    internal class ReadFileHandler : XmlMessageHandlerWithReturn<string, byte[]>
    {
        protected override byte[] DoHandle(IEnterpriseChannel channel, string message)
        {
            return File.ReadAllBytes(message);
        }
    }
}
