/*
 * Shows an error message to the user over a Windows Forms owner window, with or without a caption.
 */
using System.Windows.Forms;

namespace Enterprise.RemoteDesktopServices
{
    public interface INotificationService
    {
        void ShowError(IWin32Window owner, string text, string caption);

        void ShowError(IWin32Window owner, string text);
    }
}
