/*
 * Carries a list of supported message type names and a version string; the empty constructor is
 * for XmlSerializer.
 */
using System.Xml.Serialization;

namespace Enterprise.RemoteDesktopServices.MessageElements
{
	[XmlSerializerAssembly("Enterprise.RemoteDesktopServices.Shared.XmlSerializers")]
	public class InitializationMessage
	{
		public string[] supportedMessageTypes;
		public string version;

		public InitializationMessage()
		{
		}

		public InitializationMessage(string[] supportedMessageTypes, string version)
		{
			this.supportedMessageTypes = supportedMessageTypes;
			this.version = version;
		}
	}
}
