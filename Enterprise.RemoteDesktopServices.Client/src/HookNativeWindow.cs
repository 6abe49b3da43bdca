/*
 * Subclasses a window so that, when it receives message 1025, it starts a drag of the remote
 * selection from a temporary form, using a new RemoteDataObjectExAsync. AssignHandle must be
 * called first to set the selection and the channel. The AutoResetEvent is set after every drag
 * attempt, so a waiting thread can continue and then read DataObject.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;

namespace Enterprise.RemoteDesktopServices.Client
{
	public class HookNativeWindow : NativeWindow, System.IDisposable
	{
		private Enterprise.RemoteDesktopServices.MessageElements.RemoteSelectedItemMessages selectedMessages;

		private MessageChannel remoteChannel;

		public AutoResetEvent DragDropCompleted = new AutoResetEvent(false);

		public RemoteDataObjectExAsync DataObject { get; private set; }

		public void AssignHandle(IntPtr handle, Enterprise.RemoteDesktopServices.MessageElements.RemoteSelectedItemMessages message, MessageChannel channel)
		{
			this.selectedMessages = message;
			this.remoteChannel = channel;
			base.AssignHandle(handle);
		}

		protected override void WndProc(ref Message m)
		{
			if (m.Msg == 1025)
			{
				this.DoDragDrop();
			}
			base.WndProc(ref m);
		}

		private void DoDragDrop()
		{
			using (Form form = new Form())
			{
				// When Control is the only modifier held, every selected item is removed from the
				// list before the data object is built.
				if (Control.ModifierKeys == Keys.Control)
				{
					this.selectedMessages.SelectedItemMessages = new List<Enterprise.RemoteDesktopServices.MessageElements.RemoteSelectedItemMessage>(0);
				}
				try
				{
					this.DataObject = new RemoteDataObjectExAsync(this.selectedMessages, this.remoteChannel);
					form.DoDragDrop(this.DataObject, DragDropEffects.Move | DragDropEffects.Copy);
				}
				finally
				{
					this.DragDropCompleted.Set();
				}
			}
		}

		public void Dispose()
		{
			this.DragDropCompleted.Dispose();
		}
	}
}
