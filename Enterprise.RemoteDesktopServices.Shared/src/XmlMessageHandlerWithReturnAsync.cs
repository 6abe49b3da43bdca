/*
 * Deserializes an incoming message stream into MessageType and passes the result to the typed
 * BeginDoHandle that a subclass supplies. Malformed XML is recorded on the channel, together with
 * the message text, before the exception is rethrown. While the typed handler runs, the server
 * UI-blocked flag follows IsUIBlocked.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using TalmeRo.Common;
using TalmeRo.IO;
using Enterprise.RemoteDesktopServices.MessageElements;

namespace Enterprise.RemoteDesktopServices
{
	public abstract class XmlMessageHandlerWithReturnAsync<MessageType, ReturnType>
		: MessageHandlerWithReturnAsync<ReturnType>
	{
		private static readonly XmlSerializer xmlSerializer;

		static XmlMessageHandlerWithReturnAsync()
		{
			// Runs once per closed generic type, so each MessageType gets one serializer that is
			// reused for every message of that type.
			xmlSerializer = new XmlSerializer(typeof(MessageType));
		}

		/// <summary>
		/// Begin DoHandle on the message handler thread.  Must convert the object back to it's specified
		/// type.  Data is pre-converted to the message format, using the default available serialiser.
		/// </summary>
		protected override void BeginDoHandle(IEnterpriseChannel channel, Guid callbackId, Stream messageData)
		{
			object message = null;

			try
			{
				// Only exceptions whose inner exception is an XmlException are recorded; any other
				// deserialization failure propagates unrecorded.
				message = xmlSerializer.Deserialize(messageData);
			}
			catch (Exception ex) when (ex.InnerException is System.Xml.XmlException)
			{
				((MessageChannel)channel).RecordMessageHandlerException(ex, $"Deserializing XML message failed with the message content [{messageData.WriteToString()}]");
				throw;
			}

			// The lambdas set MessageChannel.IsServerUIBlocked from IsUIBlocked and back to false
			// around the typed call.
			using (new DisposableAction(
				uiBlockingAction: () => MessageChannel.IsServerUIBlocked = this.IsUIBlocked,
				uiReleaseAction: () => MessageChannel.IsServerUIBlocked = false)
			)
			{
				BeginDoHandle(channel, callbackId, (MessageType)message);
			}
		}

		/// <summary>
		/// Specifies whether the UI shows blocked icon or not when this method is working.
		/// </summary>
		protected virtual bool IsUIBlocked => false;

		protected abstract void BeginDoHandle(IEnterpriseChannel channel, Guid callbackId, MessageType message);
	}
}
