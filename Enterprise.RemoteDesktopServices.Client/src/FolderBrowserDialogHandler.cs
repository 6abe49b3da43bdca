/*
 * Shows a folder browser dialog built from the host's message and returns the dialog result
 * together with the selected path, logging each step. When the user confirms with OK and the
 * message sets createDirectory, a selected folder that does not exist yet is created before the
 * reply is sent.
 */
using System.IO;
using System.Windows.Forms;
using System.Diagnostics.CodeAnalysis;
using Enterprise.RemoteDesktopServices.MessageElements;
using static Enterprise.RemoteDesktopServices.Client.UserNotification;

namespace Enterprise.RemoteDesktopServices.Client
{
	internal class FolderBrowserDialogHandler : XmlMessageHandlerWithReturn<FolderBrowserDialogMessage, FolderBrowserDialogResultMessage>
	{
		protected override bool IsUIBlocked => true;

		protected override FolderBrowserDialogResultMessage DoHandle(IEnterpriseChannel channel,
			FolderBrowserDialogMessage message)
		{
			WriteLog("FolderBrowserDialogHandler", "Creating folder browser dialog", enableExtraConnectionHistoryLog: false);
			using FolderBrowserDialog dialog = message.GetFolderBrowserDialog();
			var resultMessage = new FolderBrowserDialogResultMessage();
			WriteLog("FolderBrowserDialogHandler", "Showing folder browser dialog", enableExtraConnectionHistoryLog: false);
			resultMessage.dialogResult = DialogOwner.ShowDialog(dialog);
			// SelectedPath is copied even when the dialog is cancelled, so the reply carries
			// whatever path the dialog held.
			resultMessage.selectedPath = dialog.SelectedPath;
			if (resultMessage.dialogResult == DialogResult.OK && message.createDirectory && !Directory.Exists(resultMessage.selectedPath))
			{
				Directory.CreateDirectory(resultMessage.selectedPath);
			}
			WriteLog("FolderBrowserDialogHandler", "Folder selected: " + resultMessage.selectedPath, enableExtraConnectionHistoryLog: false);
			return resultMessage;
		}
	}
}
