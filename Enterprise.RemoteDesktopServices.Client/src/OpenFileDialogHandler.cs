/*
 * Shows the client's open-file dialog described by the server's message and returns the dialog
 * result, the filter index and the selected file names.
 */
using System;
using System.Windows.Forms;
using Enterprise.RemoteDesktopServices.MessageElements;

namespace Enterprise.RemoteDesktopServices.Client
{
    internal class OpenFileDialogHandler :
        XmlMessageHandlerWithReturn<OpenFileDialogMessage, FileDialogResultMessage>
    {
        protected override FileDialogResultMessage DoHandle(
            IEnterpriseChannel channel, OpenFileDialogMessage message)
        {
            UserNotification.WriteLog(nameof(OpenFileDialogHandler), "Creating open file dialog");

            // The dialog is disposed when the using block ends, after its values have been copied
            // into the result.
            using (var fileDialog = message.GetFileDialog())
            {
                var result = new FileDialogResultMessage();

                try
                {
                    UserNotification.WriteLog(nameof(OpenFileDialogHandler), "Showing open file dialog");

                    result.dialogResult = DialogOwner.ShowDialog(fileDialog);
                    result.filterIndex = fileDialog.FilterIndex;
                    result.fileName = fileDialog.FileName;
                    result.fileNames = fileDialog.FileNames;

                    // FileNames is replaced by an empty array when null, so this log line can't
                    // fail on it.
                    UserNotification.WriteLog(nameof(OpenFileDialogHandler), "File selected: "                     + result.fileName + ", files selected: "
                                           + string.Join(", ", result.fileNames ?? new string[0]));
                }
                catch (ArgumentException exc)
                {
                    // An ArgumentException thrown while showing the dialog or reading its values
                    // is shown to the user and returned as Cancel, with the other fields left at
                    // their defaults.
                    result.dialogResult = DialogResult.Cancel;
                    UserNotification.NotificationService.ShowError(null, exc.Message, "Open File");
                }

                return result;
            }
        }

        protected override bool IsUIBlocked => true;
    }
}
