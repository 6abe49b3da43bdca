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
				HashSet<IntPtr> intPtrs = KeepAlive.WindowHandlesForPid(KeepAlive.currentPid);
				foreach (IntPtr intPtr in intPtrs.Where<IntPtr>(new Func<IntPtr, bool>(KeepAlive.wiggleTargets.Contains)))
				{
					KeepAlive.SendWiggle(intPtr);
				}
				foreach (IntPtr intPtr1 in (
					from i in KeepAlive.wiggleTargets
					where !intPtrs.Contains(i)
					select i).ToList<IntPtr>())
				{
					KeepAlive.wiggleTargets.Remove(intPtr1);
				}
			}
		}

		private static HashSet<IntPtr> WindowHandlesForPid(IntPtr pid)
		{
			HashSet<IntPtr> intPtrs = new HashSet<IntPtr>();
			UnsafeNativeMethods.EnumWindows((IntPtr hWnd, IntPtr lparam) => {
				IntPtr intPtr;
				UnsafeNativeMethods.GetWindowThreadProcessId(hWnd, out intPtr);
				if (intPtr != IntPtr.Zero && intPtr == pid)
				{
					intPtrs.Add(hWnd);
				}
				return true;
			}, IntPtr.Zero);
			return intPtrs;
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
			RECT rECT;
			if (!UnsafeNativeMethods.GetWindowRect(hWnd, out rECT))
			{
				return;
			}
			int num = checked(NativeMethods.Util.PackedSignedLParam(10 + rECT.Left, 10 + rECT.Top));
			if (NativeMethods.SendMessage(hWnd, 132, 0, num) != 1)
			{
				return;
			}
			int num1 = NativeMethods.Util.PackedSignedLParam(1, 512);
			if (NativeMethods.SendMessage(hWnd, 32, (int)hWnd, num1) != 1)
			{
				return;
			}
			int num2 = NativeMethods.Util.PackedSignedLParam(10, 10);
			UnsafeNativeMethods.PostMessage(hWnd, 512, IntPtr.Zero, new IntPtr(num2));
		}
	}
}
