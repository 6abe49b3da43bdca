/*
 * Shows the client's save-file dialog described by the server's message and returns the dialog
 * result, the filter index and the chosen file name. Unlike the open-file handler, only the single
 * FileName is returned.
 */
using System;
using System.Windows.Forms;
using Enterprise.RemoteDesktopServices.MessageElements;

namespace Enterprise.RemoteDesktopServices.Client
{
    internal class SaveFileDialogHandler :
        XmlMessageHandlerWithReturn<SaveFileDialogMessage, FileDialogResultMessage>
    {
        protected override FileDialogResultMessage DoHandle(IEnterpriseChannel channel, SaveFileDialogMessage message)
        {
            UserNotification.WriteLog(nameof(SaveFileDialogHandler), "Creating save file dialog");

            // The values are copied into the result before the using block disposes the dialog.
            using (var fileDialog = message.GetFileDialog())
            {
                var result = new FileDialogResultMessage();

                try
                {
                    UserNotification.WriteLog(nameof(SaveFileDialogHandler), "Showing save file dialog");

                    result.dialogResult = DialogOwner.ShowDialog(fileDialog);
                    result.filterIndex = fileDialog.FilterIndex;
                    result.fileName = fileDialog.FileName;

                    UserNotification.WriteLog(nameof(SaveFileDialogHandler), "File selected: " + result.fileName);
                }
                catch (ArgumentException exc)
                {
                    // An ArgumentException thrown while showing the dialog or reading its values
                    // is shown to the user and returned as Cancel.
                    result.dialogResult = DialogResult.Cancel;
                    UserNotification.NotificationService.ShowError(null, exc.Message, "Save File");
                }

                return result;
            }
        }
    }
}
