using System;
using System.Windows.Forms;
using TalmeRo.Interop;

namespace Enterprise.RemoteDesktopServices.Client
{
    /// <summary>
    /// Shows the dialogs the server asks for in front of the window the user works in.
    /// </summary>
    internal sealed class DialogOwner : IWin32Window
    {
        DialogOwner(IntPtr handle)
        {
            Handle = handle;
        }

        public IntPtr Handle { get; }

        public static DialogResult ShowDialog(CommonDialog dialog)
        {
            IntPtr foreground = COM.NativeMethods.GetForegroundWindow();
            return foreground == IntPtr.Zero ? dialog.ShowDialog() : dialog.ShowDialog(new DialogOwner(foreground));
        }
    }
}
