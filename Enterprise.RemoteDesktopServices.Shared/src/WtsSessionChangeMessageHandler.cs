using System;
using System.Collections.Concurrent;
using Microsoft.Win32;

namespace Enterprise.RemoteDesktopServices
{
	/// <summary>
	/// Turns WM_WTSSESSION_CHANGE, whose wParam is the WTS_* code that SessionSwitchReason mirrors,
	/// into OnSessionSwitch on every callback.
	/// </summary>
	public class WtsSessionChangeMessageHandler
	{
		private const int WM_WTSSESSION_CHANGE = 0x02B1;

		private readonly ConcurrentDictionary<Guid, IWtsSessionSwitchCallback> callbacks;

		public WtsSessionChangeMessageHandler(ConcurrentDictionary<Guid, IWtsSessionSwitchCallback> callbacks)
		{
			this.callbacks = callbacks;
		}

		public void WndProc(int msg, IntPtr wParam)
		{
			if (msg != WM_WTSSESSION_CHANGE)
				return;

			var reason = (SessionSwitchReason)wParam.ToInt32();
			foreach (var callback in callbacks.Values)
				callback.OnSessionSwitch(reason);
		}
	}
}
