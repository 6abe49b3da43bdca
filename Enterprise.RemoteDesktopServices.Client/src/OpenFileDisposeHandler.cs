/*
 * Reads a file id Guid from the raw message and releases that opened file through
 * OpenFileWithReturnHandler; nothing is sent back.
 */
using System.IO;
using Enterprise.Remoting.ClientServices;

namespace Enterprise.RemoteDesktopServices.Client
{
    internal class OpenFileDisposeHandler : IMessageHandler
    {
        public void Handle(IEnterpriseChannel channel, Stream messageData)
        {
            var id = messageData.ReadGuid();
            OpenFileWithReturnHandler.DisposeFile(id);
        }
    }
}
