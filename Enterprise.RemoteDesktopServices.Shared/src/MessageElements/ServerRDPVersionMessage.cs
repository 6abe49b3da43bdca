using System;
using System.Xml.Serialization;

namespace Enterprise.RemoteDesktopServices.MessageElements
{
	[XmlSerializerAssembly("Enterprise.RemoteDesktopServices.Shared.XmlSerializers")]
	public class ServerRDPVersionMessage
	{
		public string serverRDPVersion;

		public ServerRDPVersionMessage()
		{
		}

		public ServerRDPVersionMessage(Version version)
		{
			this.serverRDPVersion = version.ToString();
		}
	}
}
