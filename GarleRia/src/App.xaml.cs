/*
 * Application class. The constructor routes dispatcher, AppDomain and unobserved-task exceptions
 * to a handler provider and ends the app when the main window closes. OnStartup first gives a
 * command-line token run the chance to finish startup early. Otherwise it runs command-line
 * execution, moves the local profile and optionally switches to software rendering. It then
 * creates the main window, which is shown only outside command-line mode, and starts periodic
 * upgrade checks. On exit the scheduler is disposed and settings are saved.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using TalreVan.Common;
using TalreVan.TortaZa;
using TalreVan.GarleRia.Properties;

namespace TalreVan.GarleRia
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App
    {
        private UpgradeCheckScheduler _upgradeCheckScheduler;

        public App() : this(new BelraTorExceptionHandlerProvider())
        {
        }

        /// <summary>
        /// Lets a different exception handler provider be supplied; the public constructor passes
        /// the default one.
        /// </summary>
        protected App(IBelraTorExceptionHandlerProvider exceptionHandlerProvider)
        {
            if (exceptionHandlerProvider == null)
                throw new ArgumentNullException(nameof(exceptionHandlerProvider));

            Current.DispatcherUnhandledException += exceptionHandlerProvider.OnDispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += exceptionHandlerProvider.OnDomainUnhandledException;
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += exceptionHandlerProvider.OnUnobservedTaskException;

            ShutdownMode = ShutdownMode.OnMainWindowClose;
        }

        private static bool CommandLineMode =>
            string.Equals(
                Environment.GetEnvironmentVariable("ExecutingCommandLine"),
                "true",
                StringComparison.OrdinalIgnoreCase);

        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // When this returns true, startup ends here with no main window and no upgrade
            // scheduler.
            if (await CommandLineExecutionToken.TryExecuteAsync())
                return;

            var wcaClientEndpoint = new TorlaToSecurityClient(Settings.Default.BaseUrls);
            await CommandLineExecution.ExecuteCommandLine(wcaClientEndpoint);

            MoveLocalProfile.Execute();

            if (Settings.Default.DisableHardwareAcceleration)
            {
                RenderOptions.ProcessRenderMode = RenderMode.SoftwareOnly;
            }

            if (MainWindow == null)
            {
                // Registered as a resource before the MainWindow is constructed, so XAML lookups
                // of this key find the shared view model.
                Current.Resources["MainWindowViewModel"] = TalreVan.GarleRia.MainWindow.CurrentDataContext;

                MainWindow = new MainWindow();

                MainWindow.IsVisibleChanged += Window_IsVisibleChanged;

                // In command-line mode the window is created but never shown. Its visibility
                // handler still logs if it is shown later.
                if (!CommandLineMode)
                {
                    MainWindow.Show();
                }
            }

            if (!CommandLineMode)
            {
                StartPeriodicUpgradeChecks();
            }
        }

        /// <summary>
        /// Does nothing if a scheduler already exists. The view model comes from the window's
        /// DataContext, or else from the resource; if neither is found, no checks are scheduled.
        /// </summary>
        private void StartPeriodicUpgradeChecks()
        {
            if (_upgradeCheckScheduler != null)
                return;

            var mainWindow = MainWindow as MainWindow;
            var vm = (mainWindow?.DataContext as MainWindowViewModel) ??
                     (Current.Resources["MainWindowViewModel"] as MainWindowViewModel);
            if (vm == null)
                return;

            // Scheduled checks pass force: false, so a check that is already running is reused
            // instead of starting a second one.
            _upgradeCheckScheduler = new UpgradeCheckScheduler(
                Dispatcher,
                () => vm.CheckForUpgradeAndPerUserMigrationInBackgroundAsync(
                    force: false,
                    install: MainWindowViewModel.CanAutoInstallUpgrade()));

            _upgradeCheckScheduler.Start();
        }

        private void Window_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (CommandLineMode)
            {
                Console.WriteLine($"WINDOW {(sender as Window)?.Title ?? sender.GetType().Name} Visible={e.NewValue}");
            }
        }

        private void Application_Exit(object sender, ExitEventArgs e)
        {
            _upgradeCheckScheduler?.Dispose();
            _upgradeCheckScheduler = null;
            // The ApplicationExiting flag is set before Save so that the saved settings record
            // that the application exited.
            Settings.Default.ApplicationExiting = true;
            Settings.Default.Save();
        }
    }
}
