/*
 * IWtsApi over wtsapi32 (Windows only): opens a virtual channel of the current session and gives
 * its file handle as a stream, and registers a window for session-change notifications.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Enterprise.RemoteDesktopServices
{
	public class WtsApi : IWtsApi
	{
		/// <summary>
		/// WTS_CURRENT_SESSION; -1 makes wtsapi32 act on the caller's own session.
		/// </summary>
		private const int WTS_CURRENT_SESSION = -1;
		private const int WTS_CHANNEL_OPTION_DYNAMIC = 0x00000001;
		private const int WTSVirtualFileHandle = 1;
		private const int NOTIFY_FOR_THIS_SESSION = 0;

		public static IWtsApi Instance { get; } = new WtsApi();

		/// <summary>
		/// Returns the raw channel handle, which is zero when the open fails.
		/// </summary>
		public nint VirtualChannelOpen(string virtualName, bool dynamic)
		{
			return WTSVirtualChannelOpenEx(WTS_CURRENT_SESSION, virtualName, dynamic ? WTS_CHANNEL_OPTION_DYNAMIC : 0);
		}

		/// <summary>
		/// The query returns a buffer that holds the channel's file handle. That handle is
		/// duplicated, so the returned FileStream owns and closes its own copy.
		/// </summary>
		public Stream VirtualChannelGetStream(nint channelHandle)
		{
			if (!WTSVirtualChannelQuery(channelHandle, WTSVirtualFileHandle, out var buffer, out _))
				throw new IOException("WTSVirtualChannelQuery failed", Marshal.GetHRForLastWin32Error());

			try
			{
				var fileHandle = Marshal.ReadIntPtr(buffer);
				var process = GetCurrentProcess();
				// DUPLICATE_SAME_ACCESS gives the copy the source's rights, so the desiredAccess
				// of 0 is ignored.
				if (!DuplicateHandle(process, fileHandle, process, out var duplicate, 0, false, 2 /* DUPLICATE_SAME_ACCESS */))
					throw new IOException("DuplicateHandle failed", Marshal.GetHRForLastWin32Error());

				// Opened for asynchronous use with a 4096-byte buffer; the SafeFileHandle closes
				// the duplicate when the stream is disposed.
				return new FileStream(new SafeFileHandle(duplicate, true), FileAccess.ReadWrite, 0x1000, true);
			}
			finally
			{
				// Runs on both the success path and the throwing path, after the handle has been
				// read out of the buffer.
				WTSFreeMemory(buffer);
			}
		}

		public bool VirtualChannelClose(nint channelHandle) => WTSVirtualChannelClose(channelHandle);

		/// <summary>
		/// Registers hWnd to receive WM_WTSSESSION_CHANGE for its own session only.
		/// </summary>
		public bool RegisterSessionNotification(nint hWnd) => WTSRegisterSessionNotification(hWnd, NOTIFY_FOR_THIS_SESSION);

		public bool UnregisterSessionNotification(nint hWnd) => WTSUnRegisterSessionNotification(hWnd);

		[DllImport("wtsapi32.dll", SetLastError = true)]
		private static extern IntPtr WTSVirtualChannelOpenEx(int sessionId, [MarshalAs(UnmanagedType.LPStr)] string virtualName, int flags);

		[DllImport("wtsapi32.dll", SetLastError = true)]
		private static extern bool WTSVirtualChannelQuery(IntPtr channelHandle, int virtualClass, out IntPtr buffer, out int bytesReturned);

		[DllImport("wtsapi32.dll")]
		private static extern void WTSFreeMemory(IntPtr memory);

		[DllImport("wtsapi32.dll", SetLastError = true)]
		private static extern bool WTSVirtualChannelClose(IntPtr channelHandle);

		[DllImport("wtsapi32.dll", SetLastError = true)]
		private static extern bool WTSRegisterSessionNotification(IntPtr hWnd, int flags);

		[DllImport("wtsapi32.dll", SetLastError = true)]
		private static extern bool WTSUnRegisterSessionNotification(IntPtr hWnd);

		[DllImport("kernel32.dll")]
		private static extern IntPtr GetCurrentProcess();

		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern bool DuplicateHandle(IntPtr sourceProcess, IntPtr sourceHandle, IntPtr targetProcess, out IntPtr targetHandle, int desiredAccess, bool inheritHandle, int options);
	}
}
