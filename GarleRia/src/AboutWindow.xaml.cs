/*
 * About dialog that shares the main window's view model. On load it centres itself over the main
 * window. It writes visibility changes to the console when the ExecutingCommandLine environment
 * variable is "true". Its buttons force an upgrade check and copy the connection log to the
 * clipboard.
 */
using System;
using System.Net.Http;
using System.Windows;
using TalreVan.GarleRia.Properties;
using TalreVan.TortaZa;

namespace TalreVan.GarleRia
{
    /// <summary>
    /// Interaction logic for AboutWindow.xaml
    /// </summary>
    public partial class AboutWindow
    {
        public AboutWindow()
        {
            // Set before InitializeComponent so that the XAML bindings resolve against the shared
            // view model as soon as they are created.
            DataContext = MainWindow.CurrentDataContext;
            InitializeComponent();

            IsVisibleChanged += OnIsVisibleChanged;
        }

        /// <summary>
        /// Read on every access. An unset variable gives null, which compares unequal, so the
        /// result is false.
        /// </summary>
        private static bool CommandLineMode =>
            string.Equals(
                Environment.GetEnvironmentVariable("ExecutingCommandLine"),
                "true",
                StringComparison.OrdinalIgnoreCase);

        private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (CommandLineMode)
            {
                Console.WriteLine($"WINDOW AboutWindow Visible={e.NewValue}");
            }
        }

        /// <summary>
        /// Position the window in the centre of the main window
        /// </summary>
        void Window_Loaded(Object sender, RoutedEventArgs e)
        {
            var mainWindow = MainWindow.CurrentMainWindow;

            if (mainWindow != null)
            {
                // Uses ActualWidth and ActualHeight, which are known once the window is loaded.
                // Example: main Left 100, Width 800, dialog width 400 gives Left = 100 + 200 =
                // 300.
                Left = mainWindow.Left + (mainWindow.Width - ActualWidth) / 2;
                Top = mainWindow.Top + (mainWindow.Height - ActualHeight) / 2;
            }
        }

        void CloseButton_Click(Object sender, RoutedEventArgs e)
        {
            Close();
        }

        public async void CheckForUpgradeClick(Object sender, RoutedEventArgs e)
        {
            // Throws InvalidCastException if the DataContext is not a MainWindowViewModel. force:
            // true skips the recent-failure and running-check guards.
            var vm = (MainWindowViewModel)DataContext;
            await vm.CheckForUpgradeAndPerUserMigrationInBackgroundAsync(
                force: true,
                install: MainWindowViewModel.CanAutoInstallUpgrade());
        }

        public void CopyConnectionLogClick(Object sender, RoutedEventArgs e)
        {
            Clipboard.SetText(MainWindowViewModel.ConnectionInfo.LogText);
        }
    }
}
