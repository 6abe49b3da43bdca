/*
 * Code-behind for the About dialog. Once loaded, it centres itself over the main window. Its
 * buttons close it, start a forced upgrade check through the MainWindowViewModel that the caller
 * sets as its DataContext, or copy the shared connection log to the clipboard.
 */
using System;
using System.Windows;

namespace TalreVan.BelraTorLegacy
{
    /// <summary>
    /// Interaction logic for AboutWindow.xaml
    /// </summary>
    public partial class AboutWindow
    {
        public AboutWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Position the window in the centre of the main window
        /// </summary>
        private void Window_Loaded(Object sender, RoutedEventArgs e)
        {
            var mainWindow = MainWindow.CurrentMainWindow;

            if (mainWindow != null)
            {
                // Uses the main window's Width and Height and this window's laid-out ActualWidth
                // and ActualHeight; a main window at Left 100 and Width 800 with an About width of
                // 400 gives Left 300.
                Left = mainWindow.Left + (mainWindow.Width - ActualWidth) / 2;
                Top = mainWindow.Top + (mainWindow.Height - ActualHeight) / 2;
            }
        }

        private void CloseButton_Click(Object sender, RoutedEventArgs e)
        {
            Close();
        }

        private async void CheckForUpgradeClick(Object sender, RoutedEventArgs e)
        {
            // The cast needs a MainWindowViewModel as DataContext; MainWindow.About_MouseUp sets
            // the DataContext to its own view model.
            var vm = (MainWindowViewModel)DataContext;
            // force is true, so the check runs even after a recent failed upgrade; whether it
            // installs follows CanAutoInstallUpgrade.
            await vm.CheckForUpgradeAndPerUserMigrationInBackgroundAsync(true, MainWindowViewModel.CanAutoInstallUpgrade());
        }

        private void CopyConnectionLogClick(Object sender, RoutedEventArgs e)
        {
            Clipboard.SetText(MainWindowViewModel.ConnectionInfo.LogText);
        }
    }
}
