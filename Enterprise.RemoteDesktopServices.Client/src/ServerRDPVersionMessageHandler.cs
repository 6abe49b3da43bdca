/*
 * Stores the server's version string on an EnterpriseChannel as a Version object and logs it.
 */
using System;
using Enterprise.RemoteDesktopServices.MessageElements;

namespace Enterprise.RemoteDesktopServices.Client
{
    internal class ServerRDPVersionMessageHandler : XmlMessageHandler<ServerRDPVersionMessage>
    {
        protected override void Handle(IEnterpriseChannel channel, ServerRDPVersionMessage message)
        {
            if (channel is EnterpriseChannel enterpriseChannel)
            {
                // A string like "5.2" parses. One with fewer than two parts or a non-numeric part
                // throws before the log line, and this handler doesn't catch it.
                enterpriseChannel.Data.ServerRDPVersion = new Version(message.serverRDPVersion);
                enterpriseChannel.Log("Server version [" + message.serverRDPVersion + "]");
            }
        }
    }
}
