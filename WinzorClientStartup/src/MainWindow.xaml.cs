/*
 * Sets up the main window at run time: outside design mode it sets the title, takes its
 * DataContext from the application once loaded, moves the window while the left mouse button is
 * held, and cancels every close request.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace TalreVan.WinzorClientStartup
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();

            if (App.IsDesignMode) return;
            
            this.Title = "CargoWise - Web Version";
            this.Closing += Window_Closing;
            this.Loaded += (sender, e) =>
            {
                DataContext = ((App)Application.Current).LoadStartupDataContext();
            };
            MouseMove += MainWindow_MouseMove;
        }

        // allow move the form with mouse down 
        private void MainWindow_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // DragMove throws unless the left button is down, so this check keeps a plain mouse
            // move without a press from failing.
            if (e.MouseDevice.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
            {
                this.DragMove();
            }
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            e.Cancel = true;
            return;
        }
    }
}
