/*
 * Command that can always execute and forces a fresh login through the main view model. It ignores
 * its parameter, and its CanExecuteChanged accessors discard handlers.
 */
using System;
using System.Windows.Input;

namespace TalreVan.GarleRia
{
    public class LoginCommand : ICommand
    {
        private readonly MainWindowViewModel mainWindowViewModel;

        public LoginCommand(MainWindowViewModel mainWindowViewModel)
        {
            this.mainWindowViewModel = mainWindowViewModel;
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }

        public void Execute(object parameter)
        {
            mainWindowViewModel.ForceLogin();
        }
    }
}
