/*
 * Siblings of XmlMessageHandlerWithReturnAsync: they deserialize the message into MessageType and
 * hand it to the typed Handle (no reply) or DoHandle (its result is the reply), recording malformed
 * XML on the channel in the same way.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using TalmeRo.Common;
using TalmeRo.IO;

namespace Enterprise.RemoteDesktopServices
{
	internal static class XmlMessage<MessageType>
	{
		private static readonly XmlSerializer xmlSerializer = new XmlSerializer(typeof(MessageType));

		internal static MessageType Deserialize(IEnterpriseChannel channel, Stream messageData)
		{
			try
			{
				return (MessageType)xmlSerializer.Deserialize(messageData);
			}
			catch (Exception ex) when (ex.InnerException is System.Xml.XmlException)
			{
				((MessageChannel)channel).RecordMessageHandlerException(ex, $"Deserializing XML message failed with the message content [{messageData.WriteToString()}]");
				throw;
			}
		}
	}

	public abstract class XmlMessageHandler<MessageType> : IMessageHandler
	{
		public void Handle(IEnterpriseChannel channel, Stream messageData)
		{
			Handle(channel, XmlMessage<MessageType>.Deserialize(channel, messageData));
		}

		protected abstract void Handle(IEnterpriseChannel channel, MessageType message);
	}

	public abstract class XmlMessageHandlerWithReturn<MessageType, ReturnType> : MessageHandlerWithReturn<ReturnType>
	{
		protected override ReturnType DoHandle(IEnterpriseChannel channel, Stream messageData)
		{
			var message = XmlMessage<MessageType>.Deserialize(channel, messageData);

			using (new DisposableAction(
				uiBlockingAction: () => MessageChannel.IsServerUIBlocked = this.IsUIBlocked,
				uiReleaseAction: () => MessageChannel.IsServerUIBlocked = false))
			{
				return DoHandle(channel, message);
			}
		}

		/// <summary>
		/// Specifies whether the UI shows blocked icon or not when this method is working.
		/// </summary>
		protected virtual bool IsUIBlocked => false;

		protected abstract ReturnType DoHandle(IEnterpriseChannel channel, MessageType message);
	}
}
