/*
 * Starts a local drag of the items selected on the remote side. It hooks the current foreground
 * window with a HookNativeWindow, posts message 1025 to it so that the hook's WndProc starts the
 * drag, and blocks until the hook signals completion. A static lock lets only one drag run at a
 * time across all instances. Afterwards the user is warned if the drop target lacked the
 * asynchronous support that file drops need.
 */
using System;
using System.Runtime.CompilerServices;
using System.Security;
using Enterprise.RemoteDesktopServices.MessageElements;
using TalmeRo;
using TalmeRo.Interop;

namespace Enterprise.RemoteDesktopServices.Client
{
	internal class DragDropHandler : XmlMessageHandler<RemoteSelectedItemMessages>, System.IDisposable
	{
		private static readonly object SynchronizeObj = new object();

		private HookNativeWindow hookedNativeWindow = new HookNativeWindow();

		protected override void Handle(IEnterpriseChannel channel, RemoteSelectedItemMessages messages)
		{
			if (messages == null)
			{
				return;
			}
			lock (DragDropHandler.SynchronizeObj)
			{
				System.IntPtr windowHandle = this.ReAssignNativeWindowHandle(messages, channel as MessageChannel);
				if (windowHandle == System.IntPtr.Zero)
				{
					UserNotification.ShowError("Cannot drag from current window. It might be busy. Please try again later.", Array.Empty<object>());
				}
				else
				{
					UnsafeNativeMethods.PostMessage(windowHandle, 1025, System.IntPtr.Zero, System.IntPtr.Zero);
					// This wait has no timeout. The hook sets the event in a finally block, so the
					// wait also ends when the drag throws.
					hookedNativeWindow.DragDropCompleted.WaitOne();
					if (hookedNativeWindow.DataObject.FileDropTargetDoesNotSupportIAsyncOperation)
					{
						UserNotification.ShowError(this.hookedNativeWindow, "Operation failed. Drop target does not support asynchronous operation which is required for file drag-drop. If you want to drag text only please hold the CONTROL key while you are dragging.", Array.Empty<object>());
					}
				}
			}
		}

		private System.IntPtr ReAssignNativeWindowHandle(RemoteSelectedItemMessages messages, MessageChannel channel)
		{
			hookedNativeWindow.ReleaseHandle();
			var windowHandle = COM.NativeMethods.GetForegroundWindow();
			hookedNativeWindow.AssignHandle(windowHandle, messages, channel);
			return windowHandle;
		}

		public void Dispose()
		{
			hookedNativeWindow.Dispose();
		}
	}
}
