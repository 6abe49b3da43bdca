/*
 * Serializable message carrying a shortcut caption and URL; the empty constructor serves
 * XmlSerializer and the other fills both fields.
 */
using System.Xml.Serialization;

namespace Enterprise.RemoteDesktopServices.MessageElements
{
	[XmlSerializerAssembly("Enterprise.RemoteDesktopServices.Shared.XmlSerializers")]
	public class CreateDesktopShortcutMessage
	{
		public string caption;
		public string url;

		public CreateDesktopShortcutMessage()
		{
		}

		public CreateDesktopShortcutMessage(string caption, string url)
		{
			this.caption = caption;
			this.url = url;
		}
	}
}
