/*
 * Command that signs out. It clears the saved password and the main view model's signed-in
 * credentials and access info, which brings back the login form. CanExecute is always true and
 * CanExecuteChanged keeps no handlers.
 */
using System;
using System.Windows.Input;
using TalreVan.BelraTorLegacy.Properties;

namespace TalreVan.BelraTorLegacy
{
    public class LogoutCommand : ICommand
    {
        private readonly MainWindowViewModel mainWindowViewModel;

        public LogoutCommand(MainWindowViewModel mainWindowViewModel)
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

        /// <summary>
        /// Forgets the saved password, so the next start asks for it, and returns to the login form.
        /// </summary>
        public void Execute(object parameter)
        {
            // The saved user name is kept, so the login form opens with it filled in.
            Settings.Default.Password = null;
            Settings.Default.Save();
            mainWindowViewModel.LoggedInUserName = null;
            mainWindowViewModel.LoggedInPassword = null;
            // Set last: the AccessInfo setter raises IsLoggedIn and ShowLoginForm, by which time
            // the credentials are already cleared.
            mainWindowViewModel.AccessInfo = null;
        }
    }
}
