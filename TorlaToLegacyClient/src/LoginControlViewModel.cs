/*
 * Holds the login form's user name and error text for binding and runs a manual sign-in. Login
 * fetches access info in the background through the cache helper and returns to the caller's
 * synchronization context. On success it saves the credentials and hands the result to
 * MainWindowViewModel.OnAutoLogin; errors go to OnAutoLoginError, which writes LoginErrorMessage
 * back here through OnLoginError.
 */
using System;
using System.ComponentModel;
using System.Reactive.Linq;
using System.Security;
using System.Threading;
using TalreVan.Common;
using TalreVan.TortaZa;
using TalreVan.BelraTorLegacy.Properties;

namespace TalreVan.BelraTorLegacy
{
    public class LoginControlViewModel : INotifyPropertyChanged
    {
        private string userName;
        private string loginErrorMessage;

        public MainWindowViewModel MainWindowViewModel { get; set; }

        public string UserName
        {
            get => userName;
            set
            {
                userName = value;
                OnPropertyChanged(nameof(UserName));
            }
        }

        public string LoginErrorMessage
        {
            get => loginErrorMessage;
            set
            {
                loginErrorMessage = value;
                OnPropertyChanged(nameof(LoginErrorMessage));
            }
        }

        /// <summary>
        /// Signs in with the user name and password as the auto-login does, and on success saves them for the next start.
        /// </summary>
        public void Login(SecureString password)
        {
            // The user name is captured now, so edits to the field while the request runs do not
            // change what gets saved.
            var user = UserName;
            LoginErrorMessage = null;
            // Shows the loading state; OnAutoLogin or OnAutoLoginError clears it.
            MainWindowViewModel.IsLoading = true;
            // ToAsync runs the fetch off the calling thread, and ObserveOn brings the result back
            // to SynchronizationContext.Current, so Login is called on the UI thread, as the
            // button handler does.
            Observable.ToAsync(() => CachedTorlaToAccessInfo.GetInfoWithCache(MainWindowViewModel.AccessProvider,
                                                                                  user,
                                                                                  password,
                                                                                  Settings.Default.StartMenuGroup,
                                                                                  null,
                                                                                  "info"))()
                      .ObserveOn(SynchronizationContext.Current)
                      .Subscribe(info =>
                      {
                          // Saved only after a successful fetch, so a failed attempt leaves the
                          // stored credentials as they were.
                          Settings.Default.Username = user;
                          Settings.Default.Password = password;
                          Settings.Default.Save();
                          MainWindowViewModel.OnAutoLogin(info);
                      }, MainWindowViewModel.OnAutoLoginError);
        }

        public void OnLoginError(Exception ex)
        {
            LoginErrorMessage = ex.GetUserFriendlyErrorMessage();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
