/*
 * Contract for handling one incoming message read from a stream, given the channel.
 */
using System.IO;

namespace Enterprise.RemoteDesktopServices
{
    public interface IMessageHandler
    {
        void Handle(IEnterpriseChannel channel, Stream messageData);
    }
}
