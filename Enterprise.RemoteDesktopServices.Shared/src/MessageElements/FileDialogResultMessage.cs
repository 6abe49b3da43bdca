/*
 * Returns what the user did in a file dialog: the dialog result, the chosen filter index and the
 * picked file name or names.
 */
using System.Windows.Forms;
using System.Xml.Serialization;

namespace Enterprise.RemoteDesktopServices.MessageElements
{
	[XmlSerializerAssembly("Enterprise.RemoteDesktopServices.Shared.XmlSerializers")]
	public class FileDialogResultMessage
	{
		public DialogResult dialogResult;
		public int filterIndex;
		public string fileName;
		public string[] fileNames;

		public FileDialogResultMessage()
		{
		}
	}
}
