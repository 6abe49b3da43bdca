/*
 * Answers whether a file exists at the path sent as the message.
 */
using System;
using System.IO;
using TalmeRo.Common;

namespace Enterprise.RemoteDesktopServices.Client
{
	internal class CheckFileExistsHandler : XmlMessageHandlerWithReturn<string, bool>
	{
		protected override bool DoHandle(IEnterpriseChannel channel, string message)
		{
			try
			{
				return File.Exists(message);
			}
			catch (Exception exception) when (!exception.IsCriticalException())
			{
				return false;
			}
		}
	}
}
