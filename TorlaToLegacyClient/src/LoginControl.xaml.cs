/*
 * Login form code-behind: the button reads the password box's SecurePassword and passes it to the
 * LoginControlViewModel in its DataContext, so the password is read from the box rather than
 * bound.
 */
using System.Windows;

namespace TalreVan.BelraTorLegacy
{
    /// <summary>
    /// Interaction logic for LoginControl.xaml
    /// </summary>
    public partial class LoginControl
    {
        public LoginControl()
        {
            InitializeComponent();
        }

        private void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            ((LoginControlViewModel)DataContext).Login(password.SecurePassword);
        }
    }
}
