using System.Windows;

namespace TalreVan.BelraTorLegacy
{
    /// <summary>
    /// Interaction logic for FindWindow.xaml: its text filters the main window's applications.
    /// </summary>
    public partial class FindWindow
    {
        public FindWindow()
        {
            DataContext = MainWindow.CurrentDataContext;
            InitializeComponent();
        }

        /// <summary>
        /// Position the window in the centre of the main window
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            var mainWindow = MainWindow.CurrentMainWindow;

            if (mainWindow != null)
            {
                Left = mainWindow.Left + (mainWindow.Width - ActualWidth) / 2;
                Top = mainWindow.Top + (mainWindow.Height - ActualHeight) / 2;
            }

            FindBox.Focus();
        }
    }
}
