/*
 * Opens a server-sent file on the client the same way as OpenFileWithReturnHandler, but sends no
 * reply, so the success flag from Open is dropped.
 */
using Enterprise.Remoting.ClientServices;
using Enterprise.RemoteDesktopServices.MessageElements;

namespace Enterprise.RemoteDesktopServices.Client
{
    internal class OpenFileHandler : XmlMessageHandler<OpenFileMessage>
    {
        protected override void Handle(IEnterpriseChannel channel, OpenFileMessage message)
        {
            OpenFileWithReturnHandler.Open(channel, message, new FileSessionInvoker());
        }
    }
}
