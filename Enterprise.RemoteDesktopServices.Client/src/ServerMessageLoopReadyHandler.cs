/*
 * Sets the channel's IsServerMessageLoopReady signal and logs it, but only when the channel is an
 * EnterpriseChannel; other channels are ignored.
 */
using System.IO;

namespace Enterprise.RemoteDesktopServices.Client
{
    internal class ServerMessageLoopReadyHandler : IMessageHandler
    {
        public void Handle(IEnterpriseChannel channel, Stream messageData)
        {
            var enterpriseChannel = channel as EnterpriseChannel;

            if (enterpriseChannel != null)
            {
                enterpriseChannel.IsServerMessageLoopReady.Set();
                enterpriseChannel.Log(nameof(enterpriseChannel.IsServerMessageLoopReady) + " is set");
            }
        }
    }
}
