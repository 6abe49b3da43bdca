/*
 * Carries a file's name and bytes to be opened, with read-only and sendingExecutionResult flags.
 */
using System;
using System.Xml.Serialization;

namespace Enterprise.RemoteDesktopServices.MessageElements
{
	[XmlSerializerAssembly("Enterprise.RemoteDesktopServices.Shared.XmlSerializers")]
	public class OpenFileMessage
	{
		public Guid id;
		public string filename;
		public byte[] filedata;
		public bool readOnly;
		public bool sendingExecutionResult;

		public OpenFileMessage()
		{
		}

		public OpenFileMessage(string filename, byte[] filedata, bool readOnly, bool sendingExecutionResult = false)
		{
			// Each construction stamps a new id, so sending the same file twice gives two
			// different ids.
			this.id = Guid.NewGuid();

			this.filename = filename;
			this.filedata = filedata;
			this.readOnly = readOnly;
			this.sendingExecutionResult = sendingExecutionResult;
		}
	}
}
