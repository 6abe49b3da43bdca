/*
 * Implements the sending side of a request/reply protocol over an abstract byte transport. Each
 * message is the ASCII message type, an optional 16-byte callback id, then a raw or XML-serialized
 * payload. A request that expects a reply registers its callback id with
 * ReturnCallbackMessageHandler before sending, then blocks on the returned AsyncResult, with or
 * without a timeout. Replies and remote errors go back as ReturnCallback messages sent from a
 * background task. A per-request table of CancellationTokenSource objects is also kept, which
 * callers add to, look up, remove from and cancel by request id.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml.Serialization;
using TalmeRo.Common;

namespace Enterprise.RemoteDesktopServices
{
	public abstract class MessageChannel : IEnterpriseChannel
	{
		/// <summary>
		/// Returns false when the transport could not send; the Begin methods rely on this to
		/// cancel the pending reply.
		/// </summary>
		public abstract bool Send(byte[] data);

		public abstract bool IsConnected { get; }

		protected abstract void OnErrorDuringSendingReturnCallbackMessage(string returnTypeInfo,
			Exception unexpectedException);

		protected internal abstract void RecordMessageHandlerException(Exception exception, string message);

		public void SendMessage(string messageType, byte[] data)
		{
			Send(ConstructMessage(messageType, data));
		}

		public bool SendMessage<MessageElement>(string messageType, MessageElement message)
		{
			return Send(Serialize(messageType, message));
		}

		public void SendCallbackMessage<MessageElement>(string messageType, Guid callbackId, MessageElement message)
		{
			Send(Serialize(messageType, callbackId, message));
		}

		/// <summary>
		/// Used for xml messages only
		/// </summary>
		public void SendReturnCallbackMessage<MessageElement>(Guid callbackId, MessageElement message)
		{
			// Sent from a separate task so the transport does not block the handler that produced
			// the reply. Failures go to OnErrorDuringSendingReturnCallbackMessage, not to the
			// caller.
			StartAsTask(() =>
			{
				try
				{
					SendCallbackMessage(EnterpriseChannelMessageTypes.ReturnCallback, callbackId, message);
				}
				catch (Exception ex)
				{
					OnErrorDuringSendingReturnCallbackMessage($"{message?.GetType()} {message}", ex);
				}
			});
		}

		public void SendErrorReturnCallbackMessage(Guid callbackId, Exception exception)
		{
			StartAsTask(() =>
			{
				// Logged before sending, so the error is recorded even if the reply cannot be
				// sent.
				RecordMessageHandlerException(exception, "Unhandled exception in message handler");
				try
				{
					// The exception is flattened into an RDPRemoteException for XML. If it already
					// is one, that constructor throws, and the failure is reported through the
					// catch below.
					Send(Serialize(EnterpriseChannelMessageTypes.ReturnCallback, callbackId, exception, (s, ex) => new RDPRemoteException(ex)
						.SerializeInto(s)));
				}
				catch (Exception ex)
				{
					OnErrorDuringSendingReturnCallbackMessage(exception?.ToString(), ex);
				}
			});
		}

		protected virtual void StartAsTask(Action action)
		{
			// Overridable; the default starts a new Task on the current scheduler and does not
			// wait for it.
			var task = new System.Threading.Tasks.Task(action);
			task.Start();
		}

		public AsyncResult BeginSendMessage<ReturnElement>(string messageType, byte[] data)
		{
			var callbackId = Guid.NewGuid();
			// Registered before sending, so a reply that arrives before Send returns still finds
			// its entry.
			var result = ReturnCallbackMessageHandler.Register(callbackId, typeof(ReturnElement));
			var msg = ConstructMessage(messageType, callbackId, data);
			// A failed send cancels the entry at once and releases the wait; WaitForReply then
			// throws OperationCanceledException.
			if (Send(msg) == false)
				ReturnCallbackMessageHandler.Cancel(callbackId);
			return result;
		}

		public AsyncResult BeginSendMessage<MessageElement, ReturnElement>(string messageType, Guid callbackId,
			MessageElement message)
		{
			var result = ReturnCallbackMessageHandler.Register(callbackId, typeof(ReturnElement));
			var msg = Serialize(messageType, callbackId, message);
			if (Send(msg) == false)
				ReturnCallbackMessageHandler.Cancel(callbackId);
			return result;
		}

		public AsyncResult BeginSendMessage<MessageElement, ReturnElement>(string messageType, MessageElement message)
		{
			var callbackId = Guid.NewGuid();
			return BeginSendMessage<MessageElement, ReturnElement>(messageType, callbackId, message);
		}

		public ReturnElement SendMessage<ReturnElement>(string messageType, byte[] data)
		{
			var asyncResult = BeginSendMessage<ReturnElement>(messageType, data);
			return WaitForReply<ReturnElement>(asyncResult);
		}

		public FeedBackMessageResults SendMessageWithTimeOut(string messageType, TimeSpan timeOut, byte[] data)
		{
			var asyncResult = BeginSendMessage<bool>(messageType, data);
			return WaitForReplyWithTimeOut(asyncResult, timeOut);
		}

		public FeedBackMessageResults SendMessageWithTimeOut<MessageElement>(string messageType, TimeSpan timeOut,
			MessageElement message)
		{
			var asyncResult = BeginSendMessage<MessageElement, bool>(messageType, message);
			return WaitForReplyWithTimeOut(asyncResult, timeOut);
		}

		public FeedbackMessage<TReturn>
			SendMessageWithTimeOut<MessageElement, TReturn>(string messageType, TimeSpan timeOut, MessageElement message)
		{
			var asyncResult = BeginSendMessage<MessageElement, TReturn>(messageType, message);
			return WaitForReplyWithTimeOut<TReturn>(asyncResult, timeOut);
		}

		public ReturnElement SendMessage<MessageElement, ReturnElement>(string messageType, MessageElement message)
		{
			var asyncResult = BeginSendMessage<MessageElement, ReturnElement>(messageType, message);
			return WaitForReply<ReturnElement>(asyncResult);
		}

		private ReturnElement WaitForReply<ReturnElement>(AsyncResult asyncResult)
		{
			// Waits without a timeout, so a reply that never comes and is never cancelled blocks
			// this thread indefinitely.
			asyncResult.AsyncWaitHandle.WaitOne();
			if (asyncResult.IsCompleted && asyncResult.AsyncState != null)
			{
				// This only happens if the asyncState represents an exception.
				if (asyncResult.AsyncState is Exception asyncStateException)
					throw new OperationCanceledException("Exception thrown on the client", asyncStateException);
				return (ReturnElement)asyncResult.AsyncState;
			}

			// Reached for a cancelled result, or for a completed one whose payload deserialized to
			// null.
			throw new OperationCanceledException();
		}

		private FeedBackMessageResults WaitForReplyWithTimeOut(AsyncResult asyncResult, TimeSpan timeOut)
		{
			if (!asyncResult.AsyncWaitHandle.WaitOne(timeOut))
				return FeedBackMessageResults.TimeOut;

			// A cancelled result leaves AsyncState null, so cancellation reports False rather than
			// TimeOut.
			if (asyncResult.AsyncState == null)
				return FeedBackMessageResults.False;
			
			// This only happens if the asyncState represents an exception.
			if (asyncResult.AsyncState is Exception asyncStateException)
			{
				// Unlike WaitForReply, this rethrows the exception as is instead of wrapping it in
				// OperationCanceledException.
				throw asyncStateException;
			}

			// Any reply that is not a bool fails this cast with InvalidCastException.
			return (bool) asyncResult.AsyncState == true ? FeedBackMessageResults.True : FeedBackMessageResults.False;
		}

		private FeedbackMessage<T> WaitForReplyWithTimeOut<T>(AsyncResult asyncResult, TimeSpan timeOut)
		{
			if (!asyncResult.AsyncWaitHandle.WaitOne(timeOut))
				return FeedbackMessage<T>.Timeout;

			// Cancellation also lands here, so Empty covers both a cancelled request and a null
			// reply.
			if (asyncResult.AsyncState == null)
				return FeedbackMessage<T>.Empty;

			// This only happens if the asyncState represents an exception.
			if (asyncResult.AsyncState is Exception asyncStateException)
			{
				throw asyncStateException;
			}

			return new FeedbackMessage<T>((T)asyncResult.AsyncState);
		}

		public void CancelAllAsyncOperations()
		{
			ReturnCallbackMessageHandler.CancelAll();
		}

		public static byte[] Serialize<MessageElement>(string messageType, MessageElement message)
		{
			Argument.NotNull(messageType, nameof(messageType));
			Argument.NotNull(message, nameof(message));

			using (var m = new MemoryStream())
			{
				// Writes every byte of the type string, whereas ConstructMessage keeps only the
				// first four; the XML follows directly, with no callback id.
				var messageTypeBytes = System.Text.Encoding.ASCII.GetBytes(messageType);
				m.Write(messageTypeBytes, 0, messageTypeBytes.Length);
				new XmlSerializer(typeof(MessageElement)).Serialize(m, message);

				return m.ToArray();
			}
		}

		public static byte[] Serialize<MessageElement>(string messageType, Guid callbackId, MessageElement message)
		{
			return Serialize(messageType, callbackId, message, (s, m) => new XmlSerializer(typeof(MessageElement)).Serialize(s, m));
		}

		internal static byte[] SerializeException(string messageType, Guid callbackId, Exception exception)
		{
			return Serialize(messageType, callbackId, exception, (s, m) => new RDPRemoteException(m)
					.SerializeInto(s));
		}

		private static byte[] Serialize<MessageElement>(string messageType, Guid callbackId, MessageElement message,
			Action<Stream, MessageElement> serializeMessage)
		{
			using (var m = new MemoryStream())
			{
				var messageTypeBytes = System.Text.Encoding.ASCII.GetBytes(messageType);
				m.Write(messageTypeBytes, 0, messageTypeBytes.Length);
				// Always exactly 16 bytes, in Guid.ToByteArray order, placed between the type and
				// the payload.
				m.Write(callbackId.ToByteArray(), 0, 16);

				serializeMessage(m, message);

				return m.ToArray();
			}
		}

		public static byte[] ConstructMessage(string messageType, byte[] data)
		{
			return ConstructMessage(messageType, null, data);
		}

		public static byte[] ConstructMessage(string messageType, Guid? callbackId, byte[] data)
		{
			var typeData = System.Text.Encoding.ASCII.GetBytes(messageType);
			// Example: a 4-character type, a callback id and 100 data bytes give 4 + 16 + 100 =
			// 120 bytes.
			var additionalDataLength = 4 + (callbackId.HasValue ? 16 : 0);
			var final = new byte[data.Length + additionalDataLength];
			// Keeps only the first 4 ASCII bytes of the type; a shorter type makes Array.Copy
			// throw ArgumentException.
			Array.Copy(typeData, final, 4);
			if (callbackId.HasValue)
				Array.Copy(callbackId.Value.ToByteArray(), 0, final, 4, 16);
			for (var i = 0; i < data.Length; i++)
				final[i + additionalDataLength] = data[i];
			return final;
		}

		public CancellationTokenSource AddCancellationTokenSource(Guid requestId)
		{
			var source = new CancellationTokenSource();
			// Each request id may hold one source at a time; a second add throws until
			// RemoveCancellationTokenSource runs.
			if (!cancellationTokenSources.TryAdd(requestId, source))
				throw new InvalidOperationException(
					"There is already a cancellation token source existing for the request Id.");
			return source;
		}

		public void RemoveCancellationTokenSource(Guid requestId)
		{
			// Removing an unknown id does nothing; a source that is found is disposed, so callers
			// must not use it afterwards.
			if (cancellationTokenSources.TryRemove(requestId, out var source))
				source?.Dispose();
		}

		public bool TryGetCancellationTokenSource(Guid requestId, out CancellationTokenSource cancellationTokenSource)
		{
			return cancellationTokenSources.TryGetValue(requestId, out cancellationTokenSource);
		}

		public void CancelAllCancellationTokenSources()
		{
			// Keys on a ConcurrentDictionary returns a snapshot, so removing entries inside the
			// loop is allowed.
			foreach (var requestId in cancellationTokenSources.Keys)
			{
				// Removed as well, so a later lookup finds no disposed source.
				if (cancellationTokenSources.TryRemove(requestId, out var source))
				{
					// Cancelled before disposal, so tokens already handed out observe the
					// cancellation.
					source?.Cancel();
					source?.Dispose();
				}
			}
		}

		/// <summary>
		/// Static, so one value is shared by every channel in the process.
		/// </summary>
		public static bool IsServerUIBlocked { get; set; }

		public enum FeedBackMessageResults
		{
			TimeOut,
			True,
			False
		};

		private readonly ConcurrentDictionary<Guid, CancellationTokenSource> cancellationTokenSources =
			new ConcurrentDictionary<Guid, CancellationTokenSource>();
	}
}
