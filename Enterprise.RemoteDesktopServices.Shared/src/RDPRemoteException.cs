/*
 * Carries a remote party's exception across the channel as four strings: its type name, message,
 * stack trace and full ToString text. Binary serialization goes through GetObjectData and the
 * serialization constructor. XML goes through IXmlSerializable, where WriteXml and ReadXml use the
 * same four elements in the same order.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Enterprise.RemoteDesktopServices
{
	[Serializable]
	[XmlSerializerAssembly("Enterprise.RemoteDesktopServices.Shared.XmlSerializers")]
	public sealed class RDPRemoteException : Exception, IXmlSerializable
	{
		/// <summary>
		/// XmlSerializer needs this parameterless constructor; it then fills the object through
		/// ReadXml.
		/// </summary>
		private RDPRemoteException()
		{
		}

		private RDPRemoteException(SerializationInfo serializationInfo, StreamingContext streamingContext) : base(serializationInfo, streamingContext)
		{
			RemoteExceptionType = serializationInfo.GetString(nameof(RemoteExceptionType));
			RemoteExceptionMessage = serializationInfo.GetString(nameof(RemoteExceptionMessage));
			RemoteExceptionStackTrace = serializationInfo.GetString(nameof(RemoteExceptionStackTrace));
			RemoteExceptionToString = serializationInfo.GetString(nameof(RemoteExceptionToString));
		}

		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);
			info.AddValue(nameof(RemoteExceptionType), RemoteExceptionType);
			info.AddValue(nameof(RemoteExceptionMessage), RemoteExceptionMessage);
			info.AddValue(nameof(RemoteExceptionStackTrace), RemoteExceptionStackTrace);
			info.AddValue(nameof(RemoteExceptionToString), RemoteExceptionToString);
		}

		/// <summary>
		/// Leaves the stack trace and the ToString text null.
		/// </summary>
		public RDPRemoteException(string remoteExceptionType, string remoteExceptionMessage) : this()
		{
			RemoteExceptionType = remoteExceptionType;
			RemoteExceptionMessage = remoteExceptionMessage;
		}

		public override string Message
		{
			get
			{
				// Example: a type of IOException gives "An exception of type IOException was
				// thrown while processing the request on the remote party."; the remote message
				// itself is kept only in RemoteExceptionMessage.
				return "An exception of type " + RemoteExceptionType + " was thrown while processing the request on the remote party.";
			}
		}

		public RDPRemoteException(Exception ex)
		{
			// Rejects double wrapping, so the carried type name belongs to the exception actually
			// thrown remotely.
			if (ex is RDPRemoteException)
				throw new ArgumentException("Exception is already wrapped in RDPRemoteException.");

			// Only the short type name is kept, without its namespace.
			RemoteExceptionType = ex.GetType().Name;
			RemoteExceptionMessage = ex.Message;
			RemoteExceptionStackTrace = ex.StackTrace;
			RemoteExceptionToString = ex.ToString();
		}

		internal void SerializeInto(Stream stream)
		{
			new XmlSerializer(typeof(RDPRemoteException)).Serialize(stream, this);
		}

		public string RemoteExceptionType { get; private set; }
		public string RemoteExceptionMessage { get; private set; }
		public string RemoteExceptionStackTrace { get; private set; }
		public string RemoteExceptionToString { get; private set; }

		public override string ToString()
		{
			return Message + Environment.NewLine + RemoteExceptionToString;
		}

		public XmlSchema GetSchema()
		{
			return (null);
		}

		public void ReadXml(XmlReader reader)
		{
			// Elements must appear in the order WriteXml writes them; ReadElementContentAsString
			// fails on any other element name.
			reader.ReadStartElement();
			RemoteExceptionType = reader.ReadElementContentAsString("RemoteExceptionType", string.Empty);
			RemoteExceptionMessage = reader.ReadElementContentAsString("RemoteExceptionMessage", string.Empty);
			RemoteExceptionStackTrace = reader.ReadElementContentAsString("RemoteExceptionStackTrace", string.Empty);
			RemoteExceptionToString = reader.ReadElementContentAsString("RemoteExceptionToString", string.Empty);
			reader.ReadEndElement();
		}

		public void WriteXml(XmlWriter writer)
		{
			// No root element is written here; XmlSerializer supplies the wrapper that
			// ReadStartElement and ReadEndElement consume.
			writer.WriteElementString("RemoteExceptionType", string.Empty, RemoteExceptionType);
			writer.WriteElementString("RemoteExceptionMessage", string.Empty, RemoteExceptionMessage);
			writer.WriteElementString("RemoteExceptionStackTrace", string.Empty, RemoteExceptionStackTrace);
			writer.WriteElementString("RemoteExceptionToString", string.Empty, RemoteExceptionToString);
		}
	}
}
