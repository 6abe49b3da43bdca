/*
 * Backs the change-password dialog. It checks that the two new entries match, asks the access
 * provider to change the password, and shows any failure through ErrorMessage, which notifies the
 * bound view. On success it replaces the saved password if that password belongs to the same user,
 * and replaces the main view model's signed-in password, so later launches use the new one.
 */
using System;
using System.ComponentModel;
using System.Security;
using System.Threading.Tasks;
using TalreVan.Common;
using TalreVan.TortaZa;
using TalreVan.BelraTorLegacy.Properties;

namespace TalreVan.BelraTorLegacy
{
    public class ChangePasswordViewModel : INotifyPropertyChanged
    {
        private readonly MainWindowViewModel mainWindowViewModel;
        private string errorMessage;

        public ChangePasswordViewModel(MainWindowViewModel mainWindowViewModel)
        {
            this.mainWindowViewModel = mainWindowViewModel;
            // Prefers the signed-in user; before sign-in it takes whatever is typed in the login
            // form.
            UserName = mainWindowViewModel.LoggedInUserName ?? mainWindowViewModel.LoginControlViewModel.UserName;
        }

        public string UserName { get; set; }

        public string ErrorMessage
        {
            get => errorMessage;
            set
            {
                errorMessage = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ErrorMessage)));
            }
        }

        /// <summary>
        /// Changes the password on the server; a saved or signed-in password of this user becomes the new one.
        /// </summary>
        /// <returns>Whether the password was changed.</returns>
        public async Task<bool> ChangePassword(SecureString oldPassword, SecureString newPassword, SecureString confirmPassword)
        {
            // Compared as plain strings; a mismatch returns false before any server call.
            if (newPassword.ConvertToUnsecureString() != confirmPassword.ConvertToUnsecureString())
            {
                ErrorMessage = "The new passwords do not match.";
                return false;
            }

            try
            {
                await mainWindowViewModel.AccessProvider.ChangePassword(UserName,
                    oldPassword.ConvertToUnsecureString(), newPassword.ConvertToUnsecureString());
            }
            catch (Exception ex)
            {
                // Any server or network failure becomes a message for the user and leaves every
                // stored credential untouched.
                ErrorMessage = ex.GetUserFriendlyErrorMessage();
                return false;
            }

            // Replaces a password only if one was already saved and the user name matches ignoring
            // case; a user who never saved a password still has none saved.
            if (Settings.Default.Password != null &&
                string.Equals(UserName, Settings.Default.Username, StringComparison.OrdinalIgnoreCase))
            {
                Settings.Default.Password = newPassword;
                Settings.Default.Save();
            }

            if (string.Equals(UserName, mainWindowViewModel.LoggedInUserName, StringComparison.OrdinalIgnoreCase))
            {
                // Matched ignoring case, as for the saved password.
                mainWindowViewModel.LoggedInPassword = newPassword;
                // Lists the applications again, so that they launch with the new password.
                mainWindowViewModel.AccessInfo = mainWindowViewModel.AccessInfo;
            }

            return true;
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
