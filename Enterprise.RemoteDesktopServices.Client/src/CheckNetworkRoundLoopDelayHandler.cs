/*
 * Replies true to every message without reading its data, so the reply itself is the whole result.
 */
using System.IO;

namespace Enterprise.RemoteDesktopServices.Client
{
	internal class CheckNetworkRoundLoopDelayHandler : MessageHandlerWithReturn<bool>
	{
		protected override bool DoHandle(IEnterpriseChannel channel, Stream messageData)
		{
			return true;
		}
	}
}
