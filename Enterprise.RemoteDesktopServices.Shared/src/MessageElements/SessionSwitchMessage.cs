/*
 * Carries the reason for a Windows session switch, such as a lock or a remote connect, as a
 * SessionSwitchReason.
 */
using TalmeRo.Interop.DataObjects;

using System.Xml.Serialization;

using Microsoft.Win32;

namespace Enterprise.RemoteDesktopServices.MessageElements
{
	public class SessionSwitchMessage
	{
		public SessionSwitchMessage()
		{
		}

		public SessionSwitchMessage( SessionSwitchReason reason )
		: this()
		{
			this.Reason = reason;
		}

		public SessionSwitchReason Reason { get; set; }
	}
}
