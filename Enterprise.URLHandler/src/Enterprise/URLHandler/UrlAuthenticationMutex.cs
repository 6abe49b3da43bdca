/*
 * Uses a named mutex as a flag shared by processes in the same session. Obtain creates the mutex
 * and keeps it until the returned handle is disposed. IsUrlAuthenticationRequired reports true
 * while any process has it open.
 */
using System;
using System.Threading;

namespace Enterprise.URLHandler
{
	public static class UrlAuthenticationMutex
	{
		private const string Name = "EnterpriseUrlAuthentication";

		public static IDisposable Obtain()
		{
			// Ownership is granted only when this call creates the mutex; an existing one is just
			// opened, and then only its handle is closed.
			var mutex = new Mutex(true, Name, out bool owned);

			return new DisposableAction(() =>
			{
				if (owned)
					mutex.ReleaseMutex();
				mutex.Dispose();
			});
		}

		public static bool IsUrlAuthenticationRequired
		{
			get
			{
				try
				{
					// The mutex is only opened to prove it exists, never waited on, and its handle
					// is released at once.
					using (var mutex = Mutex.OpenExisting(Name))
						return true;
				}
				catch (WaitHandleCannotBeOpenedException)
				{
				}

				return false;
			}
		}

		private sealed class DisposableAction : IDisposable
		{
			private readonly Action disposeAction;

			public DisposableAction(Action disposeAction)
			{
				this.disposeAction = disposeAction;
			}

			public void Dispose()
			{
				disposeAction();
			}
		}
	}
}
