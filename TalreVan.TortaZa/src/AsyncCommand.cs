/*
 * Runs a wrapped command on a background thread while the UI shows a wait cursor, then restores
 * the earlier cursor on the thread that started it. Completion and failure arrive through Rx on
 * the captured SynchronizationContext; failures are logged and shown in a message box titled with
 * the error text supplied by the caller. CanExecute and CanExecuteChanged pass straight through to
 * the wrapped command.
 */
using System;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading;
using System.Windows.Input;
using TalreVan.Common;

namespace TalreVan.TortaZa
{
	public class AsyncCommand : ICommand
	{
		/// <summary>
		/// Static, so it is shared by all instances: the cursor to restore after any launch ends.
		/// </summary>
		private static Cursor defaultCursor;
		private readonly ICommand command;
		private readonly string errorMessage;
		private readonly TorlaToApplication application;

		public AsyncCommand(ICommand command, string errorMessage, TorlaToApplication application)
		{
			this.command = command;
			this.command.CanExecuteChanged += (sender, e) => CanExecuteChanged?.Invoke(sender, e);
			this.errorMessage = errorMessage;
			this.application = application;
		}

		public void Execute(object parameter)
		{
			// A launch started while another still shows the wait cursor keeps the cursor from before both.
			if (System.Windows.Input.Mouse.OverrideCursor != System.Windows.Input.Cursors.Wait)
			{
				defaultCursor = System.Windows.Input.Mouse.OverrideCursor;
			}

			System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;

			ConnectionInfo.Instance.Log("Opening " + (application?.ApplicationName ?? "Unknown"));

			// ToAsync runs Execute on Rx's default scheduler; ObserveOn sends both callbacks back
			// to the caller's context, so Execute has to be called on a thread that has one, such
			// as the UI thread.
			Observable.ToAsync(() => command.Execute(parameter))()
				.ObserveOn(SynchronizationContext.Current)
				.Subscribe(OnRunCompleted, OnRunError);
		}

		public bool CanExecute(object parameter)
		{
			return command.CanExecute(parameter);
		}

		public event EventHandler CanExecuteChanged;

		public void OnRunCompleted(Unit unit)
		{
			System.Windows.Input.Mouse.OverrideCursor = defaultCursor;
		}

		public void OnRunError(Exception ex)
		{
			if (ex == null)
			{
				throw new ArgumentNullException(nameof(ex));
			}

			System.Windows.Input.Mouse.OverrideCursor = defaultCursor;

			ConnectionInfo.Instance.Log(string.Format("{0}:\r\n{1}", errorMessage, ex.GetUserFriendlyErrorMessage()));

			SystemFunctions.Instance.ShowMessageBox(
				string.Format("{0}:\r\n{1}", errorMessage, ex.GetUserFriendlyErrorMessage()),
				errorMessage,
				System.Windows.MessageBoxButton.OK,
				System.Windows.MessageBoxImage.Error);
		}
	}
}
