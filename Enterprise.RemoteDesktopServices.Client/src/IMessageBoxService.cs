/*
 * Shows a message box over an owner window and returns the button the user chose.
 */
using System.Windows.Forms;

namespace Enterprise.RemoteDesktopServices.Client
{
    internal interface IMessageBoxService
    {
        DialogResult Show(IWin32Window owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon);
    }
}
