using System.Windows;
using System.Windows.Controls;

namespace TalreVan.WinzorClientStartup
{
    public partial class ErrorDetailDialog : Window
    {
        public string? ErrorMessage { get; set; }
        public string? ErrorDetails { get; set; }

        public ErrorDetailDialog(string errorMessage, string? errorDetails)
        {
            InitializeComponent();
            this.ErrorMessage = errorMessage;
            this.ErrorDetails = errorDetails;
            this.DataContext = this;
        }

        private void CopyButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Clipboard.SetText(this.ErrorDetails!);
            }
            catch
            {
                //This may throw the an exception to the effect that the copy operation has failed.Since This operation is asynchronous,
                //Currently, Let it be.
            }
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            this.Close();
        }
    }
}
