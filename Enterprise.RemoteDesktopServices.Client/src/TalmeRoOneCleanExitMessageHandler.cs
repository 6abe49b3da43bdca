/*
 * Records the clean-exit flag sent by the host in the channel's data, logs it and replies true. A
 * channel that is not an EnterpriseChannel gets false, and nothing is recorded.
 */
using Enterprise.RemoteDesktopServices.MessageElements;

namespace Enterprise.RemoteDesktopServices.Client
{
	internal class TalmeRoOneCleanExitMessageHandler : XmlMessageHandlerWithReturn<TalmeRoOneCleanExitMessage, bool>
	{
		protected override bool DoHandle(IEnterpriseChannel channel, TalmeRoOneCleanExitMessage message)
		{
			EnterpriseChannel enterpriseChannel = channel as EnterpriseChannel;
			if (enterpriseChannel == null)
			{
				return false;
			}
			enterpriseChannel.Data.CleanExit = message.cleanExit;
			enterpriseChannel.Log($"TalmeRo Instance Cleanly Exited [{message.cleanExit}]");
			return true;
		}
	}
}
