/*
 * The reply side of every request: Register keeps an AsyncResult under the request's callback id,
 * and an "RTRN" message with that id completes it from the rest of the message. Cancel and
 * CancelAll release the waiters without a result.
 */
using System;
using System.Collections.Concurrent;
using System.IO;

namespace Enterprise.RemoteDesktopServices
{
	public class ReturnCallbackMessageHandler : IMessageHandler
	{
		private static readonly ConcurrentDictionary<Guid, AsyncResult> pending = new ConcurrentDictionary<Guid, AsyncResult>();

		public static AsyncResult Register(Guid callbackId, Type returnType)
		{
			var result = new AsyncResult(returnType);
			pending[callbackId] = result;
			return result;
		}

		public static void Cancel(Guid callbackId)
		{
			if (pending.TryRemove(callbackId, out var result))
				result.Cancel();
		}

		public static void CancelAll()
		{
			foreach (var callbackId in pending.Keys)
				Cancel(callbackId);
		}

		public void Handle(IEnterpriseChannel channel, Stream messageData)
		{
			if (pending.TryRemove(messageData.ReadGuid(), out var result))
				result.Complete(messageData);
		}
	}
}
