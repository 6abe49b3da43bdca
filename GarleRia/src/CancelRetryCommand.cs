/*
 * WPF command bound to the main view model that dispatches on the string form of its parameter:
 * "Cancel" cancels the login provider's current login, and "Retry" forces a new login.
 */
using System;
using System.Windows.Input;

namespace TalreVan.GarleRia
{
    public class CancelRetryCommand : ICommand
    {
        private readonly MainWindowViewModel mainWindowViewModel;

        public CancelRetryCommand(MainWindowViewModel mainWindowViewModel)
        {
            this.mainWindowViewModel = mainWindowViewModel;
        }

        /// <summary>
        /// CanExecute is constant, so the event is never raised and the empty accessors simply
        /// discard handlers.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            // A null parameter throws. Any other string, including a different casing of "Cancel"
            // or "Retry", falls through the switch and does nothing.
            if (parameter == null) throw new ArgumentNullException(nameof(parameter));

            var command = parameter.ToString();
            switch (command)
            {
                case "Cancel":
                    mainWindowViewModel.LoginProvider.CancelLogin();
                    break;

                case "Retry":
                    mainWindowViewModel.ForceLogin();
                    break;
            }
        }
    }
}
