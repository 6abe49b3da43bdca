/*
 * Carries a file name and its full contents as bytes in one message; the empty constructor serves
 * XmlSerializer.
 */
using System.Xml.Serialization;

namespace Enterprise.RemoteDesktopServices.MessageElements
{
	[XmlSerializerAssembly("Enterprise.RemoteDesktopServices.Shared.XmlSerializers")]
	public class SaveFileMessage
	{
		public string fileName;
		public byte[] data;

		public SaveFileMessage()
		{
		}

		public SaveFileMessage(string fileName, byte[] data)
		{
			this.fileName = fileName;
			this.data = data;
		}
	}
}
