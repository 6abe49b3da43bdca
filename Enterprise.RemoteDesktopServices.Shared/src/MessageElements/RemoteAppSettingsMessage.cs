/*
 * Carries settings for a remote app, including RDP file contents and a drive-mapping check
 * timeout. The timeout TimeSpan is hidden from XmlSerializer and written instead through a string
 * twin in XML duration form.
 */
using System;
using System.Xml;
using System.Xml.Serialization;

namespace Enterprise.RemoteDesktopServices.MessageElements
{
	[XmlSerializerAssembly("Enterprise.RemoteDesktopServices.Shared.XmlSerializers")]
	public class RemoteAppSettingsMessage
	{
		public string licenseKey;
		public string branchCode;
		public string rdpFileContents;
		public string applicationId;
		public string tenantId;
        public int attachmentEmailFetchLimit;
        public string domain;
        public string instance;

        public RemoteAppSettingsMessage()
		{
		}

		/// <summary>
		/// The other fields keep their defaults, such as a zero timeout.
		/// </summary>
		public RemoteAppSettingsMessage(string licenseKey, string branchCode, string rdpFileContents)
		{
			this.licenseKey = licenseKey;
			this.branchCode = branchCode;
			this.rdpFileContents = rdpFileContents;
		}

		[XmlIgnore]
		public TimeSpan TimeoutForCheckDriveMapping { get; set; }
		
		[System.ComponentModel.Browsable(false)]
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		[XmlElement(ElementName = nameof(TimeoutForCheckDriveMapping), DataType = "duration")]
		public string TimeoutForCheckDriveMappingString
		{
			// For example, 90 seconds is written as PT1M30S, and a malformed value read back
			// throws FormatException.
			get => XmlConvert.ToString(TimeoutForCheckDriveMapping);
			set => TimeoutForCheckDriveMapping = XmlConvert.ToTimeSpan(value);
		}
	}
}
