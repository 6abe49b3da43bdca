/*
 * Ignores the message text and calls KeepAlive.SendWigglesToRailWindows on each request.
 */
namespace Enterprise.RemoteDesktopServices.Client
{
    internal class RequestKeepAliveHandler : XmlMessageHandler<string>
    {
        protected override void Handle(IEnterpriseChannel channel, string message)
        {
            KeepAlive.SendWigglesToRailWindows();
        }
    }
}
