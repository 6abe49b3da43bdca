/*
 * Answers true to every request without reading the message data.
 */
using System.IO;

namespace Enterprise.RemoteDesktopServices.Client
{
    internal class OpenFileSupportedHandler : MessageHandlerWithReturn<bool>
    {
        protected override bool DoHandle(IEnterpriseChannel channel, Stream messageData)
        {
            return true;
        }
    }
}
