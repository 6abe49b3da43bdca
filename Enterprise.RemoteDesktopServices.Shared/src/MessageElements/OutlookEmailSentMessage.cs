/*
 * When OnMailItem_Send gets the string "ReceivedTime" and a mail item is set, the item is saved to
 * a temporary .msg file, read back as bytes, and the file is deleted. The bytes are then sent over
 * the channel with the header and subject as an OutlookEmailMessageForSave.
 */
using System.IO;
using System.Xml.Serialization;

using RDS = Enterprise.RemoteDesktopServices;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace Enterprise.RemoteDesktopServices.MessageElements
{
	public class OutlookEmailSentMessage
	{
		public IEnterpriseChannel channel;
		protected Outlook.MailItem mailItem;
		public readonly string header;

		public OutlookEmailSentMessage(IEnterpriseChannel channel, string header, Outlook.MailItem mailItem)
		{
			this.channel = channel;
			this.header = header;
			this.mailItem = mailItem;
			mailItem.PropertyChange += OnMailItem_Send;
		}

		void OnMailItem_Send(string propertyName)
		{
			if (mailItem != null
				&& propertyName == "ReceivedTime")
			{
				var outlookEmailMessageForSave = new OutlookEmailMessageForSave(header, mailItem.Subject, ConvertToByte(mailItem));
				channel.Send(RDS.MessageChannel.Serialize(RDS.EnterpriseChannelMessageTypes.SaveSentEmail, outlookEmailMessageForSave));
			}
		}

		byte[] ConvertToByte(Outlook.MailItem mailItem)
		{
			// The temp file is named after header, so messages that share a header share one path.
			var mailItemFilePath = $"{Path.GetTempPath()}\\{header}.msg";
			mailItem.Save();
			mailItem.SaveAs(mailItemFilePath);
			var bytes = File.ReadAllBytes(mailItemFilePath);

			if (File.Exists(mailItemFilePath))
			{
				File.Delete(mailItemFilePath);
			}

			return bytes;
		}

		[XmlSerializerAssembly("Enterprise.RemoteDesktopServices.Shared.XmlSerializers")]
		public class OutlookEmailMessageForSave
		{
			public string header;
			public string subject;
			public byte[] mailFile;

			OutlookEmailMessageForSave()
			{
			}

			/// <summary>
			/// The subject is taken from the mail item at send time.
			/// </summary>
			public OutlookEmailMessageForSave(string header, string subject, byte[] mailFile)
			{
				this.header = header;
				this.mailFile = mailFile;
				this.subject = subject;
			}
		}
	}
}
