/*
 * Logs out by deleting the login provider's access and refresh tokens, then clearing all cached
 * tokens through TalmeRoClientTokenCleaner, and finally resetting the main view model.
 */
using System;
using System.Windows.Input;
using TalreVan.TortaZa;
using TalreVan.GarleRia.Properties;

namespace TalreVan.GarleRia
{
    public class LogoutCommand : ICommand
    {
        private const string ProdWCAGUID = "0437389d-8b38-4ef7-b07f-85f5bc301897";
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

        public void Execute(object parameter)
        {
            mainWindowViewModel.LoginProvider.DeleteAccessToken();
            mainWindowViewModel.LoginProvider.DeleteRefreshToken();
            // The flag is true whenever the configured client type GUID differs from ProdWCAGUID,
            // the same test AzureOidcLoginProvider uses to choose its fixed domain hint.
            TalmeRoClientTokenCleaner.DeleteAllCachedTokens(Settings.Default.WCAClientTypeGUID != ProdWCAGUID);
            mainWindowViewModel.Reset(true);
        }
    }
}
