/*
 * Reply describing a file with three flags: whether it is open, whether it changed and whether it
 * exists.
 */
using System.Xml.Serialization;

namespace Enterprise.RemoteDesktopServices.MessageElements
{
	[XmlSerializerAssembly("Enterprise.RemoteDesktopServices.Shared.XmlSerializers")]
	public class OpenFileStatusMessage
	{
		public bool isOpen;
		public bool isChanged;
		public bool isExist;

		public OpenFileStatusMessage()
		{
		}
	}
}
