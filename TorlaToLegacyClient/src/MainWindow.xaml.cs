/*
 * Main window code-behind. Every main window shares the static view model CurrentDataContext, and
 * the constructor publishes the instance in CurrentMainWindow so other windows can centre on it.
 * On initialization the window becomes the view model's dialog provider and starts it. It keeps
 * its size and position inside the virtual screen, restores the saved window state, opens the
 * About, change-password and single Find windows, and handles Ctrl+F and Ctrl+D.
 */
using System;
using System.Diagnostics;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using WpfAnimatedGif;

#nullable enable

namespace TalreVan.BelraTorLegacy;

/// <summary>
///     Interaction logic for MainWindow.xaml
/// </summary>
public partial class MainWindow : Window, IDialogProvider
{
    #region Fields

    /// <summary>
    /// Created when the class is first used, before any window exists; App and FindWindow read it
    /// directly, so the process has one main view model.
    /// </summary>
    public static MainWindowViewModel CurrentDataContext = new();
    /// <summary>
    /// Set at the end of the constructor and null until then, which AboutWindow and FindWindow
    /// check for.
    /// </summary>
    public static MainWindow? CurrentMainWindow = null;

    /// <summary>
    /// The open Find window; it is reset to null when the window closes, so the next request
    /// creates a new one.
    /// </summary>
    private FindWindow? findWindow;

    #endregion

    public MainWindow()
    {
        DataContext = CurrentDataContext;
        InitializeComponent();
        // Hands the loading image's own Source to ImageBehavior so that WpfAnimatedGif animates
        // it.
        ImageBehavior.SetAnimatedSource(loadingAnimation, loadingAnimation.Source);
        // On the first run the window is centred on the screen; on later runs it keeps the
        // placement given in XAML.
        if (!Properties.Settings.Default.RanOnce)
        {
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        // Runs before the window is shown and works on the Width, Height, Left and Top set so far.
        CheckInsideVirtualScreen(this);

        CurrentMainWindow = this;
    }

    /// <summary>
    /// A window larger than the virtual screen is shrunk to the screen size minus 40, then moved so
    /// each edge lies inside, with a 20-unit margin on any side it was moved from. Example: a
    /// virtual screen from 0 to 1920 and a window at Left 1800 with Width 400 has its right edge at
    /// 2200, so Left becomes 1920 - 20 - 400 = 1500.
    /// </summary>
    private static void CheckInsideVirtualScreen(
        Window window)
    {
        var decrement = 20;

        var virtualScreenLeft = (int)SystemParameters.VirtualScreenLeft;
        var virtualScreenTop = (int)SystemParameters.VirtualScreenTop;
        var virtualScreenWidth = (int)SystemParameters.VirtualScreenWidth;
        var virtualScreenHeight = (int)SystemParameters.VirtualScreenHeight;

        var virtualScreenRight = virtualScreenLeft + virtualScreenWidth;
        var virtualScreenBottom = virtualScreenTop + virtualScreenHeight;

        // Sizes are fixed first, so the right and bottom edge checks below use the reduced width
        // and height.
        if (window.Width > virtualScreenWidth)
        {
            window.Width = virtualScreenWidth - decrement * 2;
        }

        if (window.Height > virtualScreenHeight)
        {
            window.Height = virtualScreenHeight - decrement * 2;
        }

        // An unset Left or Top is NaN, for which each comparison is false, so it is not moved.
        if (window.Left < virtualScreenLeft)
        {
            window.Left = virtualScreenLeft + decrement;
        }

        if (window.Left + window.Width > virtualScreenRight)
        {
            window.Left = virtualScreenRight - decrement - window.Width;
        }

        if (window.Top < virtualScreenTop)
        {
            window.Top = virtualScreenTop + decrement;
        }

        if (window.Top + window.Height > virtualScreenBottom)
        {
            window.Top = virtualScreenBottom - decrement - window.Height;
        }
    }

    private void Window_Initialized(
        object? sender,
        EventArgs e)
    {
        // Assigned before Initialize, so DialogProvider is already set while the view model's
        // start-up work runs.
        var dataContext = (MainWindowViewModel)DataContext;
        dataContext.DialogProvider = this;
        dataContext.Initialize();
    }

    private void Window_SourceInitialized(
        object? sender,
        EventArgs e)
    {
        // Runs once the window handle exists and restores the state that App saved on exit.
        Properties.Settings.Default.AllowMaximisation = true;
        WindowState = Properties.Settings.Default.MainWindowState;
    }

    private void CompanyLogo_MouseUp(
        object? sender,
        MouseButtonEventArgs e) => CompanyLogo_MouseUpAction(sender, e);

    /// <summary>
    /// Returns the started process; UseShellExecute passes the web address to the shell to open.
    /// </summary>
    internal Process? CompanyLogo_MouseUpAction(
        object? sender,
        MouseButtonEventArgs e) => Process.Start(
        new ProcessStartInfo
        {
            FileName = "http://www.vendor.example/",
            UseShellExecute = true
        });

    private void About_MouseUp(
        object sender,
        MouseButtonEventArgs e)
    {
        // The About window shares this window's view model, which its upgrade and log buttons use.
        var aboutWindow = new AboutWindow
        {
            DataContext = DataContext
        };

        aboutWindow.ShowDialog();
    }

    private void ChangePassword_MouseUp(
        object? sender,
        MouseButtonEventArgs e) =>
        ShowChangePasswordDialog(new ChangePasswordViewModel((MainWindowViewModel)DataContext));

    private void Window_KeyDown(
        object? sender,
        KeyEventArgs e)
    {
        // Ctrl+F opens Find only when signed in; Ctrl+D toggles the rendering mode at any time and
        // marks the key as handled.
        if (((MainWindowViewModel)DataContext).IsLoggedIn && e.Key == Key.F)
        {
            if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
            {
                ShowFindWindow();
            }
        }

        if (e.Key == Key.D)
        {
            if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
            {
                ToggleHardwareAccelerationSetting();
                e.Handled = true;
            }
        }
    }

    public void ShowFindWindow()
    {
        // Reuses an open Find window, so a second Ctrl+F brings it to the front instead of opening
        // another.
        if (this.findWindow == null)
        {
            this.findWindow = new FindWindow();
            this.findWindow.Closed += (s, e) => this.findWindow = null;
            this.findWindow.Owner = this; // Ensures the Find Window is always in front of the main window
        }

        this.findWindow.Show();
        this.findWindow.Activate();
    }

    /// <summary>
    /// Flips and saves the setting, applies the render mode to the whole process at once and
    /// reports the new state; App reads the same setting on the next start.
    /// </summary>
    private static void ToggleHardwareAccelerationSetting()
    {
        Properties.Settings.Default.DisableHardwareAcceleration = !Properties.Settings.Default.DisableHardwareAcceleration;
        Properties.Settings.Default.Save();
        RenderOptions.ProcessRenderMode = Properties.Settings.Default.DisableHardwareAcceleration
            ? RenderMode.SoftwareOnly
            : RenderMode.Default;
        MessageBox.Show(
            "Hardware acceleration rendering " +
            (Properties.Settings.Default.DisableHardwareAcceleration ? "disabled" : "enabled"),
            Properties.Settings.Default.Title);
    }

    protected override void OnActivated(EventArgs e)
    {
        base.OnActivated(e);
        // On every activation focus goes to the user name box if it is empty, otherwise to the
        // password box.
        if (string.IsNullOrEmpty(loginControl.username.Text))
        {
            loginControl.username.Focus();
        }
        else
        {
            loginControl.password.Focus();
        }
    }

    public void ShowChangePasswordDialog(
        ChangePasswordViewModel viewModel)
    {
        var changePasswordWindow = new ChangePasswordWindow
        {
            DataContext = viewModel
        };

        // Modal: returns when the dialog closes, either after a successful change or when the user
        // closes it.
        changePasswordWindow.ShowDialog();
    }
}
