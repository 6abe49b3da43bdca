/*
 * Dialog code-behind that passes the three password boxes' SecurePassword values to the
 * ChangePasswordViewModel in its DataContext. It closes only when the change succeeds; otherwise
 * it stays open and shows the view model's error message.
 */
using System.Windows;

namespace TalreVan.BelraTorLegacy
{
    /// <summary>
    /// Interaction logic for ChangePasswordWindow.xaml
    /// </summary>
    public partial class ChangePasswordWindow
    {
        public ChangePasswordWindow()
        {
            InitializeComponent();
        }

        private async void ChangeButton_Click(object sender, RoutedEventArgs e)
        {
            var viewModel = (ChangePasswordViewModel)DataContext;
            if (await viewModel.ChangePassword(oldPassword.SecurePassword, newPassword.SecurePassword, confirmPassword.SecurePassword))
            {
                Close();
            }
        }
    }
}
