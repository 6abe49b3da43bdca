/*
 * Reply with the client IP address as text and a signature as bytes, which this class neither
 * makes nor checks.
 */
using System.Xml.Serialization;

namespace Enterprise.RemoteDesktopServices.MessageElements
{
	[XmlSerializerAssembly("Enterprise.RemoteDesktopServices.Shared.XmlSerializers")]
	public class GetClientIPAddressResultMessage
	{
		public string clientIPAddress;
		public byte[] signature;

		public GetClientIPAddressResultMessage()
		{
		}
	}
}
