/*
 * Reads a file id Guid and returns its changed, open and exists flags; an unregistered id yields a
 * status message with every field at its default.
 */
using System.IO;
using Enterprise.Remoting.ClientServices;
using Enterprise.RemoteDesktopServices.MessageElements;

namespace Enterprise.RemoteDesktopServices.Client
{
    internal class OpenFileStatusHandler : MessageHandlerWithReturn<OpenFileStatusMessage>
    {
        protected override OpenFileStatusMessage DoHandle(IEnterpriseChannel channel, Stream messageData)
        {
            var id = messageData.ReadGuid();
            return OpenFileWithReturnHandler.GetFileStatus(id);
        }
    }
}
