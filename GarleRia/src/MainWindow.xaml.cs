/*
 * The main window shares one static view model as its data context, records itself as the current
 * instance, and keeps its starting size and position inside the virtual screen. The view model's
 * static Initialize runs from the Initialized handler, and the saved window state is applied once
 * the window source exists. Ctrl+F opens a single owned find window while logged in, and Ctrl+D
 * flips software-only rendering and saves that choice in settings. Closing the main window also
 * closes any open find window.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Diagnostics;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Input;
using System.Windows.Media;
using TalreVan.GarleRia.Properties;

namespace TalreVan.GarleRia
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow
    {
        /// <summary>
        /// Static, so every MainWindow instance binds to the same view model object.
        /// </summary>
        public static MainWindowViewModel CurrentDataContext = new MainWindowViewModel();
        public static MainWindow CurrentMainWindow = null;
        private FindWindow findWindow;

        public MainWindow()
        {
            // Assigned before InitializeComponent so bindings created while the XAML loads already
            // see this context.
            DataContext = CurrentDataContext;

            InitializeComponent();

            // Until the RanOnce setting is true, the window opens centered on the screen.
            if (!Settings.Default.RanOnce)
            {
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }

            // Runs after InitializeComponent so the loaded width, height and position are the
            // values checked.
            CheckInsideVirtualScreen(this);
            
            // Update this variable so that it always matches the current instance. It's essentially doing the same thing as a singleton
            CurrentMainWindow = this;
        }

        /// <summary>
        /// Shrinks and moves the window to stay inside the virtual screen with a 20-unit margin.
        /// For example, on a 0,0 1920x1080 screen, a width of 2000 becomes 1880, and a Left of 100
        /// then gives a right edge of 1980, so Left becomes 1920-20-1880=20.
        /// </summary>
        private static void CheckInsideVirtualScreen(Window window)
        {
            const int border = 20;

            var vsLeft = (int)SystemParameters.VirtualScreenLeft;
            var vsTop = (int)SystemParameters.VirtualScreenTop;
            var vsWidth = (int)SystemParameters.VirtualScreenWidth;
            var vsHeight = (int)SystemParameters.VirtualScreenHeight;
            var vsRight = vsLeft + vsWidth;
            var vsBottom = vsTop + vsHeight;

            // Size is clamped before position so the right and bottom checks use the reduced size.
            if (window.Width > vsWidth)
            {
                window.Width = vsWidth - (border * 2);
            }

            if (window.Height > vsHeight)
            {
                window.Height = vsHeight - (border * 2);
            }

            if (window.Left < vsLeft)
            {
                window.Left = vsLeft + border;
            }

            if (window.Left + window.Width > vsRight)
            {
                window.Left = vsRight - border - window.Width;
            }

            if (window.Top < vsTop)
            {
                window.Top = vsTop + border;
            }

            if (window.Top + window.Height > vsBottom)
            {
                window.Top = vsBottom - border - window.Height;
            }
        }

        private void Window_Initialized(object sender, EventArgs e)
        {
            MainWindowViewModel.Initialize();
        }

        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            Settings.Default.AllowMaximisation = true;
            // Restores the window state saved in settings.
            WindowState = Settings.Default.MainWindowState;
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Closing the find window runs its Closed handler, which clears this field.
            if (findWindow != null)
            {
                findWindow.Close();
            }
        }

        /// <summary>
        /// Cast the DataContext to MainWindowViewModel as required
        /// </summary>
        private MainWindowViewModel MainWindowViewModel { get { return (MainWindowViewModel)DataContext; } }

        private void CompanyLogo_MouseUp(object sender, MouseButtonEventArgs e)
        {
            CompanyLogo_MouseUpAction(sender, e);
        }

        /// <summary>
        /// Returns the started process so callers can inspect it; UseShellExecute lets the shell
        /// open the URL with its default handler.
        /// </summary>
        internal Process CompanyLogo_MouseUpAction(object sender, MouseButtonEventArgs e)
        {
            return Process.Start(new ProcessStartInfo
            {
                FileName = "http://www.company.example/",
                UseShellExecute = true
            });
        }

        private void About_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Show the about window and pass the main window view model as the data context.
            new AboutWindow { DataContext = MainWindowViewModel }.ShowDialog();
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // Ctrl+F works only while logged in and leaves the key event unhandled.
            if (MainWindowViewModel.IsLoggedIn && e.Key == Key.F)
            {
                if (Keyboard.IsKeyDown(Key.RightCtrl) || Keyboard.IsKeyDown(Key.LeftCtrl))
                {
                    ShowFindWindow();
                }
            }
            // Ctrl+D works whether or not the user is logged in, and marks the event handled.
            if (e.Key == Key.D)
            {
                if (Keyboard.IsKeyDown(Key.RightCtrl) || Keyboard.IsKeyDown(Key.LeftCtrl))
                {
                    ToggleHardwareAccelerationSetting();
                    e.Handled = true;
                }
            }
        }

        public void ShowFindWindow()
        {
            // Reuses one find window; the Closed handler clears the field so the next call creates
            // a new one.
            if (findWindow == null)
            {
                findWindow = new FindWindow();
                findWindow.Closed += (s, e2) => { findWindow = null; };
                // Owner keeps the find window above the main window.
                findWindow.Owner = this;
            }
            findWindow.Show();
            findWindow.Activate();
        }

        private static void ToggleHardwareAccelerationSetting()
        {
            Settings.Default.DisableHardwareAcceleration = !Settings.Default.DisableHardwareAcceleration;
            // The new value is saved before it is applied, so it persists across runs.
            Settings.Default.Save();
            // ProcessRenderMode applies to the whole process, not only this window.
            RenderOptions.ProcessRenderMode = Settings.Default.DisableHardwareAcceleration ? RenderMode.SoftwareOnly : RenderMode.Default;
            MessageBox.Show("Hardware acceleration rendering " + (Settings.Default.DisableHardwareAcceleration ? "disabled" : "enabled"), Settings.Default.Title);
        }
    }
}
