/*
 * Adds the save dialog's CreatePrompt and OverwritePrompt to the shared file dialog fields.
 * GetFileDialog applies the shared settings first and then these two to a new SaveFileDialog.
 */
using System.Windows.Forms;
using System.Xml.Serialization;

namespace Enterprise.RemoteDesktopServices.MessageElements
{
	[XmlSerializerAssembly("Enterprise.RemoteDesktopServices.Shared.XmlSerializers")]
	public class SaveFileDialogMessage : FileDialogMessage
	{
		public bool createPrompt;
		public bool overwritePrompt;

		public SaveFileDialogMessage()
		{
		}

		/// <summary>
		/// The base constructor copies the shared settings before the two prompt flags are read.
		/// </summary>
		public SaveFileDialogMessage(SaveFileDialog saveFileDialog)
			: base(saveFileDialog)
		{
			createPrompt = saveFileDialog.CreatePrompt;
			overwritePrompt = saveFileDialog.OverwritePrompt;
		}

		public SaveFileDialog GetFileDialog()
		{
			var saveFileDialog = new SaveFileDialog();
			InitializeFileDialog(saveFileDialog);
			saveFileDialog.CreatePrompt = createPrompt;
			saveFileDialog.OverwritePrompt = overwritePrompt;
			return saveFileDialog;
		}
	}
}
