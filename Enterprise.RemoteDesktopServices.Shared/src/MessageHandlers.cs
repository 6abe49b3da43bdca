/*
 * Dispatches incoming messages by type string to registered IMessageHandler instances. It also
 * gives handlers that must answer a base class that reads the callback id and sends either the
 * result or the error back over the channel as a ReturnCallback message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Xml.Serialization;
using TalmeRo.Common;

namespace Enterprise.RemoteDesktopServices
{
	public static class MessageHandlers
	{
		static MessageHandlers()
		{
			// Registers reply handling as soon as the class is first used, so replies are routed
			// without any setup by callers.
			Register(EnterpriseChannelMessageTypes.ReturnCallback, new ReturnCallbackMessageHandler());
		}

		public static void HandleMessage(IEnterpriseChannel channel, string messageType, Stream messageData)
		{
			// A message of an unregistered type is silently dropped.
			messageHandlers.TryGetValue(messageType, out var handler);
			handler?.Handle(channel, messageData);
		}

		public static void Register(string messageType, IMessageHandler handler)
		{
			// Overwrites any handler already registered for the type.
			messageHandlers[messageType] = handler;
		}

		public static void Unregister(string messageType, IMessageHandler handler)
		{
			messageHandlers.TryGetValue(messageType, out var existingHandler);
			// Removes the entry only if the given instance is still the registered one, so a stale
			// unregister cannot drop a newer handler.
			if (existingHandler == handler)
				messageHandlers.Remove(messageType);
		}

		public static string[] RegisteredMessageTypes => new List<string>(messageHandlers.Keys).ToArray();

		private static Dictionary<string, IMessageHandler> messageHandlers = new Dictionary<string, IMessageHandler>();
	}

	public abstract class MessageHandlerWithReturn<ReturnType> : IMessageHandler
	{
		public void Handle(IEnterpriseChannel channel, Stream messageData)
		{
			var callbackId = messageData.ReadGuid();
			// The channel must be a MessageChannel. This cast runs before the try, so a wrong type
			// throws to the caller and no reply is sent.
			var messageChannel = (MessageChannel)channel;
			try
			{
				var result = DoHandle(channel, messageData);
				messageChannel.SendReturnCallbackMessage(callbackId, result);
			}
			catch (Exception ex)
			{
				if (ex.IsCriticalException())
					throw;

				messageChannel.SendErrorReturnCallbackMessage(callbackId, ex);
			}
		}

		protected abstract ReturnType DoHandle(IEnterpriseChannel channel, Stream messageData);
	}

	public abstract class MessageHandlerWithReturnAsync<ReturnType> : IMessageHandler
	{
		public void Handle(IEnterpriseChannel channel, Stream messageData)
		{
			var callbackId = messageData.ReadGuid();
			var messageChannel = (MessageChannel) channel;
			try
			{
				// The subclass is responsible for sending the reply; only an exception thrown
				// synchronously here produces an error reply.
				BeginDoHandle(channel, callbackId, messageData);
			}
			catch (Exception ex)
			{
				if (ex.IsCriticalException())
					throw;

				messageChannel.SendErrorReturnCallbackMessage(callbackId, ex);
			}
		}

		protected abstract void BeginDoHandle(IEnterpriseChannel channel, Guid callbackId, Stream messageData);
	}
}
