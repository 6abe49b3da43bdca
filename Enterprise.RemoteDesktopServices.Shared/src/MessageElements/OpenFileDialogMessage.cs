/*
 * Adds the open dialog's Multiselect and ReadOnlyChecked to the shared file dialog fields.
 * GetFileDialog applies the shared settings first and then these two to a new OpenFileDialog.
 */
using System.Windows.Forms;
using System.Xml.Serialization;

namespace Enterprise.RemoteDesktopServices.MessageElements
{
	[XmlSerializerAssembly("Enterprise.RemoteDesktopServices.Shared.XmlSerializers")]
	public class OpenFileDialogMessage : FileDialogMessage
	{
		public bool multiselect;
		public bool readOnlyChecked;

		public OpenFileDialogMessage()
		{
		}

		/// <summary>
		/// The base constructor copies the shared settings before these two are read.
		/// </summary>
		public OpenFileDialogMessage(OpenFileDialog openFileDialog)
			: base(openFileDialog)
		{
			multiselect = openFileDialog.Multiselect;
			readOnlyChecked = openFileDialog.ReadOnlyChecked;
		}

		public OpenFileDialog GetFileDialog()
		{
			var openFileDialog = new OpenFileDialog();
			InitializeFileDialog(openFileDialog);

			openFileDialog.Multiselect = multiselect;
			openFileDialog.ReadOnlyChecked = readOnlyChecked;

			return openFileDialog;
		}
	}
}
