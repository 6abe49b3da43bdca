/*
 * Holds the pending reply to one request. A waiter blocks on the wait handle until one of two
 * things happens: Complete deserializes the reply payload into AsyncState, or Cancel releases the
 * wait with IsCompleted left false. The manual-reset handle stays signalled, so every later wait
 * returns at once.
 */
using System;
using System.IO;
using System.Threading;
using System.Xml.Serialization;
using TalmeRo.Common;


namespace Enterprise.RemoteDesktopServices
{
	public class AsyncResult : IAsyncResult
	{
		private readonly Type returnType;

		private readonly EventWaitHandle waitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);

		public AsyncResult(Type returnType)
		{
			this.returnType = returnType;
		}

		public void Complete(Stream messageData)
		{
			// Remembered so the stream can be rewound for the second parse attempt after the first
			// one fails.
			var messageStartPosition = messageData.Position;
			try
			{
				AsyncState = new XmlSerializer(this.returnType).Deserialize(messageData);
			}
			catch (Exception ex)
			{
				if (ex.IsCriticalException())
					throw;

				messageData.Position = messageStartPosition;
				try
				{
					// A payload that is not the expected type is tried as a remote exception. If
					// that also fails, AsyncState holds an AggregateException carrying both
					// errors, so a malformed payload still ends as an exception rather than a
					// hang.
					AsyncState = new XmlSerializer(typeof(RDPRemoteException)).Deserialize(messageData);
				}
				catch (Exception newException)
				{
					if (newException.IsCriticalException())
						throw;

					AsyncState = new AggregateException(
						"An unexpected payload received from the other party. This is usually due to a version mismatch between Cargowise and RDP client installed on the machine.",
						ex,
						newException);
				}
			}

			this.IsCompleted = true;

			waitHandle.Set();
		}

		#region IAsyncResult Members

		public object AsyncState { get; private set; }

		public WaitHandle AsyncWaitHandle
		{
			get { return this.waitHandle; }
		}

		/// <summary>
		/// Nothing in this class assigns it, so it stays false.
		/// </summary>
		public bool CompletedSynchronously { get; private set; }

		public bool IsCompleted { get; private set; }

		#endregion

		internal void Cancel()
		{
			// AsyncState is left as it was; WaitForReply in MessageChannel turns a signalled but
			// incomplete result into OperationCanceledException.
			this.IsCompleted = false;
			waitHandle.Set();
		}
	}
}
