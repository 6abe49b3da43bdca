/*
 * Window that shares the main window's data context and, once loaded, centres itself over the main
 * window. In command-line mode, meaning ExecutingCommandLine equals "true" ignoring case, it
 * writes a line to stdout each time its visibility changes.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace TalreVan.GarleRia
{
    /// <summary>
    /// Interaction logic for FindWindow.xaml
    /// </summary>
    public partial class FindWindow
    {
        public FindWindow()
        {
            // Set before InitializeComponent so that bindings created while the XAML loads already
            // see this context.
            DataContext = MainWindow.CurrentDataContext;
            InitializeComponent();

            IsVisibleChanged += OnIsVisibleChanged;
        }

        private static bool CommandLineMode =>
            string.Equals(
                Environment.GetEnvironmentVariable("ExecutingCommandLine"),
                "true",
                StringComparison.OrdinalIgnoreCase);

        private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (CommandLineMode)
            {
                Console.WriteLine($"WINDOW FindWindow Visible={e.NewValue}");
            }
        }

        /// <summary>
        /// Position the window in the centre of the main window
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            var mainWindow = MainWindow.CurrentMainWindow;

            if (mainWindow != null)
            {
                // For example, with the main window at Left 100 and Width 800 and this window 400
                // wide, Left becomes 100 + (800 − 400) / 2 = 300. Top is computed the same way.
                Left = mainWindow.Left + (mainWindow.Width - ActualWidth) / 2;
                Top = mainWindow.Top + (mainWindow.Height - ActualHeight) / 2;
            }
        }
    }
}
