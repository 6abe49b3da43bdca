/*
 * Request for the client IP address, carrying domain, timestamp and token as strings; only the
 * serializer constructor exists.
 */
using System.Xml.Serialization;

namespace Enterprise.RemoteDesktopServices.MessageElements
{
	[XmlSerializerAssembly("Enterprise.RemoteDesktopServices.Shared.XmlSerializers")]
	public class GetClientIPAddressMessage
	{
		public string domain;
		public string timestamp;
		public string token;

		public GetClientIPAddressMessage()
		{
		}
	}
}
