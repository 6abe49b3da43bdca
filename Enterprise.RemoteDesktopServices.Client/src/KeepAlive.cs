/*
 * Keeps a locked set of registered window handles. On each SendWigglesToRailWindows call, it sends
 * a short message sequence to the registered handles that are still top-level windows of this
 * process, then drops the registered handles that are no longer among them. One lock guards the
 * set, so registering, removing and sweeping never overlap.
 */
using TalmeRo;
using TalmeRo.Interop;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Enterprise.RemoteDesktopServices.Client
{
	public static class KeepAlive
	{
		private static readonly HashSet<IntPtr> wiggleTargets = new HashSet<IntPtr>();

		private static readonly object lockObj = new object();

		private static readonly IntPtr currentPid = new IntPtr(Process.GetCurrentProcess().Id);

		public static void SendWigglesToRailWindows()
		{
			lock (KeepAlive.lockObj)
			{
				HashSet<IntPtr> windowHandles = KeepAlive.WindowHandlesForPid(KeepAlive.currentPid);
				foreach (IntPtr hWnd in windowHandles.Where(KeepAlive.wiggleTargets.Contains))
				{
					KeepAlive.SendWiggle(hWnd);
				}
				foreach (IntPtr staleHandle in (
					from i in KeepAlive.wiggleTargets
					where !windowHandles.Contains(i)
					select i).ToList<IntPtr>())
				{
					KeepAlive.wiggleTargets.Remove(staleHandle);
				}
			}
		}

		private static HashSet<IntPtr> WindowHandlesForPid(IntPtr pid)
		{
			HashSet<IntPtr> windowHandles = new HashSet<IntPtr>();
			UnsafeNativeMethods.EnumWindows((IntPtr hWnd, IntPtr lparam) => {
				IntPtr processId;
				UnsafeNativeMethods.GetWindowThreadProcessId(hWnd, out processId);
				if (processId != IntPtr.Zero && processId == pid)
				{
					windowHandles.Add(hWnd);
				}
				return true;
			}, IntPtr.Zero);
			return windowHandles;
		}

		public static void AddWindowHandle(IntPtr hWnd)
		{
			lock (KeepAlive.lockObj)
			{
				KeepAlive.wiggleTargets.Add(hWnd);
			}
		}

		internal static void RemoveWindowHandle(IntPtr hWnd)
		{
			lock (KeepAlive.lockObj)
			{
				KeepAlive.wiggleTargets.Remove(hWnd);
			}
		}

		private static void SendWiggle(IntPtr hWnd)
		{
			RECT rect;
			if (!UnsafeNativeMethods.GetWindowRect(hWnd, out rect))
			{
				return;
			}
			// Targets a point 10 pixels inside the window's top-left corner in screen coordinates;
			// for example, Left 100 and Top 50 give (110, 60). The checked context makes these
			// additions throw on overflow.
			int hitTestPoint = checked(NativeMethods.Util.PackedSignedLParam(10 + rect.Left, 10 + rect.Top));
			// The sequence stops here, and again after the next SendMessage, unless the reply is
			// exactly 1. The final message is posted without waiting for a reply.
			if (NativeMethods.SendMessage(hWnd, 132, 0, hitTestPoint) != 1)
			{
				return;
			}
			int setCursorLParam = NativeMethods.Util.PackedSignedLParam(1, 512);
			if (NativeMethods.SendMessage(hWnd, 32, (int)hWnd, setCursorLParam) != 1)
			{
				return;
			}
			int mousePoint = NativeMethods.Util.PackedSignedLParam(10, 10);
			UnsafeNativeMethods.PostMessage(hWnd, 512, IntPtr.Zero, new IntPtr(mousePoint));
		}
	}
}
