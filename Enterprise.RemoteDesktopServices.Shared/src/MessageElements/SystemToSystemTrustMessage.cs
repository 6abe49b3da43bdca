/*
 * Carries an access token and a URL to post to, both plain strings set by callers.
 */
using System.Xml.Serialization;

namespace Enterprise.RemoteDesktopServices.MessageElements
{
	[XmlSerializerAssembly("Enterprise.RemoteDesktopServices.Shared.XmlSerializers")]
	public class SystemToSystemTrustMessage
	{
		public string AccessToken { get; set; }

		public string PostUrl { get; set; }
	}
}
