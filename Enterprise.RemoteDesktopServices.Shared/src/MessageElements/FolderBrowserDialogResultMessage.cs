/*
 * Returns the folder browser outcome: the dialog result and the path the user selected.
 */
using System.Windows.Forms;
using System.Xml.Serialization;

namespace Enterprise.RemoteDesktopServices.MessageElements
{
	[XmlSerializerAssembly("Enterprise.RemoteDesktopServices.Shared.XmlSerializers")]
	public class FolderBrowserDialogResultMessage
	{
		public DialogResult dialogResult;
		public string selectedPath;

		public FolderBrowserDialogResultMessage()
		{
		}
	}
}
