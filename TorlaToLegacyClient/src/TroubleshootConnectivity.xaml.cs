/*
 * Shows a topmost troubleshooting window that centers over the main window once loaded and closes
 * on a button click; in command-line mode it logs visibility changes to the console.
 */
using System;
using System.Windows;

namespace TalreVan.BelraTorLegacy
{
    /// <summary>
    /// Interaction logic for TroubleshootConnectivity.xaml
    /// </summary>
    public partial class TroubleshootConnectivity : Window
    {
        public TroubleshootConnectivity()
        {
            InitializeComponent();

            this.Topmost = true;
            this.IsVisibleChanged += OnIsVisibleChanged;
        }

        /// <summary>
        /// True only when the ExecutingCommandLine environment variable equals "true" in any letter
        /// case; it is read again on each access.
        /// </summary>
        private static bool CommandLineMode => string.Equals(
            Environment.GetEnvironmentVariable("ExecutingCommandLine"), "true", StringComparison.OrdinalIgnoreCase);

        private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (CommandLineMode)
            {
                Console.WriteLine($"WINDOW TroubleshootConnectivity Visible={e.NewValue}");
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Window owner = Application.Current.MainWindow;
            Left = owner.Left + (owner.Width - ActualWidth) / 2;
            // ActualWidth and ActualHeight are set only after layout, and the window is placed 20
            // units below center; for example, an owner at Top 100 with Height 600 and a window
            // 200 tall gives Top 320.
            Top = owner.Top + (owner.Height - ActualHeight) / 2 + 20;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
