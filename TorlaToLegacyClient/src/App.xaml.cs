/*
 * Application entry point. The constructor hooks the three unhandled-exception events and ends the
 * app when the main window closes. OnStartup first runs the command-line execution, then moves the
 * local profile, imports a former client's settings once, applies the software-rendering setting
 * and creates the main window. Unless the ExecutingCommandLine environment variable is "true", it
 * also shows the window and starts a scheduler of background upgrade checks. On exit it disposes
 * the scheduler and saves the window state and the RanOnce flag.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Xml.Linq;
using TalreVan.TortaZa;
using TalreVan.BelraTorLegacy.Properties;

namespace TalreVan.BelraTorLegacy
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App
    {
        /// <summary>
        /// Created only when the main window is shown, so it stays null in command-line mode and is
        /// disposed with a null check on exit.
        /// </summary>
        private UpgradeCheckScheduler upgradeCheckScheduler;

        public App()
        {
            var exceptionHandlerProvider = new BelraTorExceptionHandlerProvider();
            Current.DispatcherUnhandledException += exceptionHandlerProvider.OnDispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += exceptionHandlerProvider.OnDomainUnhandledException;
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += exceptionHandlerProvider.OnUnobservedTaskException;

            ShutdownMode = ShutdownMode.OnMainWindowClose;
        }

        /// <summary>
        /// Read on every access and compared ignoring case; any other value, or no variable at all,
        /// means normal UI mode.
        /// </summary>
        private static bool CommandLineMode =>
            string.Equals(
                Environment.GetEnvironmentVariable("ExecutingCommandLine"),
                "true",
                StringComparison.OrdinalIgnoreCase);

        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // Awaited before anything else, so command-line handling finishes before settings are
            // touched or windows are created. Because OnStartup is async void, an exception from
            // here is raised on the dispatcher and reaches the handler hooked in the constructor.
            await CommandLineExecution.ExecuteCommandLine(new TorlaToSecurityClient(Settings.Default.BaseUrls));

            MoveLocalProfile.Execute();
            ApplyLegacySettings(e.Args);

            // Set before the main window is created, so the window renders in software from its
            // first frame.
            if (Settings.Default.DisableHardwareAcceleration)
            {
                RenderOptions.ProcessRenderMode = RenderMode.SoftwareOnly;
            }

            MainWindow = new MainWindow();
            // Hooked before any Show call, so command-line mode can print every visibility change
            // of the main window.
            MainWindow.IsVisibleChanged += Window_IsVisibleChanged;

            if (!CommandLineMode)
            {
                MainWindow.Show();

                // CurrentDataContext is the static view model that the MainWindow constructor made
                // its DataContext, so the scheduled checks work on the same view model the window
                // shows.
                var viewModel = BelraTorLegacy.MainWindow.CurrentDataContext;
                // Each scheduled check passes force false, so a failed upgrade of this version in
                // the last day suppresses it.
                upgradeCheckScheduler = new UpgradeCheckScheduler(
                    Dispatcher,
                    () => viewModel.CheckForUpgradeAndPerUserMigrationInBackgroundAsync(
                        false,
                        MainWindowViewModel.CanAutoInstallUpgrade()));
                upgradeCheckScheduler.Start();
            }
        }

        /// <summary>
        /// On the first run, takes the user settings saved by the launcher's former client, whose settings
        /// folder the launcher names after "LegacySettingsFolderName".
        /// </summary>
        private static void ApplyLegacySettings(string[] args)
        {
            // The folder name is expected as the argument after the key; args
            // {"LegacySettingsFolderName", "OldClient"} gives index 0 and folder "OldClient".
            var index = Array.FindIndex(args, arg => arg.Equals("LegacySettingsFolderName", StringComparison.OrdinalIgnoreCase));
            // Returns when the key is missing, when nothing follows it, or when the app has
            // already run once (RanOnce is set on exit).
            if (index < 0 || index + 1 >= args.Length || Settings.Default.RanOnce)
            {
                return;
            }

            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "LanleTix_Global", args[index + 1]);
            // From every user.config at any depth below the folder, picks the one written most
            // recently.
            var legacyConfig = Directory.Exists(folder)
                ? Directory.GetFiles(folder, "user.config", SearchOption.AllDirectories)
                           .OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault()
                : null;
            if (legacyConfig == null)
            {
                return;
            }

            // Walks userSettings/section/setting elements and looks up each name among this app's
            // settings; unknown names and settings without a value element are skipped.
            foreach (var setting in XDocument.Load(legacyConfig).Descendants("userSettings").Elements().Elements("setting"))
            {
                var property = Settings.Default.Properties[(string)setting.Attribute("name") ?? string.Empty];
                var value = setting.Element("value");
                if (property == null || value == null)
                {
                    continue;
                }

                // XML-serialized settings keep their inner markup and other settings take the
                // element's text; SettingsPropertyValue then turns that string into the property's
                // type.
                var serializedValue = property.SerializeAs == SettingsSerializeAs.Xml
                    ? string.Concat(value.Nodes())
                    : value.Value;
                Settings.Default[property.Name] = new SettingsPropertyValue(property) { SerializedValue = serializedValue }.PropertyValue;
            }

            // The imported values are saved at once; a malformed user.config makes XDocument.Load
            // throw out of OnStartup.
            Settings.Default.Save();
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
            upgradeCheckScheduler?.Dispose();
            upgradeCheckScheduler = null;
            if (MainWindow != null)
            {
                // MainWindow.Window_SourceInitialized reads this value back on the next start.
                Settings.Default.MainWindowState = MainWindow.WindowState;
            }

            // Marks the first run as done, which stops both the legacy import and the
            // screen-centred placement on later starts.
            Settings.Default.RanOnce = true;
            Settings.Default.Save();
        }
    }
}
