/*
 * A topmost window that centres itself slightly below the middle of the application's main window
 * once loaded, closes from its button, and logs visibility changes to the console in command-line
 * mode.
 */
using System;
using System.Windows;

namespace TalreVan.GarleRia
{
    /// <summary>
    /// Interaction logic for TroubleshootConnectivity.xaml
    /// </summary>
    public partial class TroubleshootConnectivity : Window
    {
        public TroubleshootConnectivity()
        {
            InitializeComponent();
            Topmost = true;
            IsVisibleChanged += OnIsVisibleChanged;
        }
        
        /// <summary>
        /// The value is compared case-insensitively, and an unset variable or any other value keeps
        /// console output off.
        /// </summary>
        private static bool CommandLineMode => string.Equals(Environment.GetEnvironmentVariable("ExecutingCommandLine"), "true", StringComparison.OrdinalIgnoreCase);

        private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (CommandLineMode)
            {
                Console.WriteLine($"WINDOW {nameof(TroubleshootConnectivity)} Visible={e.NewValue}");
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Window mainWindow = Application.Current.MainWindow;

            Left = mainWindow.Left + (mainWindow.Width - ActualWidth) / 2;
            // For example, main Top 100, Height 600 and this window 200 high gives 100 + 200 + 20
            // = 320.
            Top = mainWindow.Top + (mainWindow.Height - ActualHeight) / 2 + 20;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
