/*
 * Returns the path of the special folder whose Environment.SpecialFolder value the host sends as
 * an integer.
 */
using System;

namespace Enterprise.RemoteDesktopServices.Client
{
	internal class GetFolderPathHandler : XmlMessageHandlerWithReturn<int, string>
	{
		protected override string DoHandle(IEnterpriseChannel channel, int message)
		{
			return Environment.GetFolderPath((Environment.SpecialFolder)message);
		}
	}
}
