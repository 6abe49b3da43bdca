/*
 * Starts the WPF startup app. OnStartup holds a system-wide named mutex so only one instance runs,
 * then parses and validates the command line. The constructor builds a service provider whose only
 * registration is the HTTP client factory. LoadStartupDataContext reads the options that OnStartup
 * stored, so startup must finish first; it configures file logging, picks a launcher and hands it
 * to a task list view model. DefaultInstallFolderHelper supplies the per-user folder tree that the
 * log files go under.
 */
using TalmeRoNext.Infrastructure.Installations;
using Microsoft.Extensions.DependencyInjection;
using NLog;
using NLog.Config;
using NLog.Targets;
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Windows;

namespace TalreVan.WinzorClientStartup
{
    public partial class App : Application
    {
        public const string Title = "TalmeRo - Web Version";
        /// <summary>
        /// Static so the handle stays referenced for the whole process. It is created owned, and
        /// that ownership is what makes a second start fail the createdNew check.
        /// </summary>
        private static Mutex? mutex;
        private readonly ServiceProvider serviceProvider;
        private CommandLineOptions? options;
        /// <summary>
        /// Cached design-mode answer; it stays null until IsDesignMode is first read.
        /// </summary>
        private static bool? isDesignMode;

        public App()
        {
            var services = new ServiceCollection();
            ConfigureServices(services);
            serviceProvider = services.BuildServiceProvider();
        }

        private static void ConfigureServices(IServiceCollection services)
        {
            services.AddHttpClient();
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            bool createdNew;
            // Mutex name must unique across the system.
            mutex = new System.Threading.Mutex(true, "TalreVan.WinzorClientStartup", out createdNew);
            var caption = "TalmeRo - Web Version - Running instance";
            // createdNew is false when another process already holds this named mutex. The second
            // instance then shows a warning and exits with code 0 before parsing any arguments.
            if (!createdNew)
            {
                MessageBox.Show("The TalmeRo Client cannot be launched at this time as another instance is currently being launched. Please try again later.", caption, MessageBoxButton.OK, MessageBoxImage.Warning);
                Environment.Exit(0);
            }

            try
            {
                if (e == null)
                {
                    throw new ArgumentNullException(nameof(e));
                }

                var parsed = CommandLine.Parser.Default
                    .ParseArguments<CommandLineOptions>(e.Args);
                // parsed.Value is null when parsing fails, for example on an unknown option, and
                // the generated help text then becomes the exception message. Validate may also
                // throw. Both exceptions land in the catch below, which shows the message and
                // shuts the app down.
                this.options = (parsed.Value ?? throw new ArgumentException(CommandLine.Text.HelpText.AutoBuild(parsed)))
                    .Validate();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
                this.Shutdown();
            }
        }

        public static bool IsDesignMode
        {
            get
            {
                if (!isDesignMode.HasValue)
                {
                    // A fresh DependencyObject gives the process-wide answer, so the value is
                    // computed once and reused.
                    isDesignMode = System.ComponentModel.DesignerProperties.GetIsInDesignMode(new DependencyObject());
                }
                return isDesignMode.Value;
            }
        }

        /// <summary>
        /// Set DataContext to startup, to avoid the designer error.
        /// While remove StartupUri="MainWindow.xaml", using following code instead:
        /// MainWindow window = new MainWindow();
        /// window.Show();
        /// But above change, will result designer error.
        /// </summary>
        /// <returns></returns>
        public ViewModelBase LoadStartupDataContext()
        {
            // Runs first so that log calls made by the launchers and retriever go to the file
            // target.
            ConfigNLog();
            var taskListViewModel = new TaskListViewModel();
            IWinzorClientLauncher launcher = null;
            // Each progress message marks the task list as in progress, with the message as its
            // text.
            Action<string?> reporter = (msg) => taskListViewModel.SetTaskStatus(TaskStatusState.InProgress, msg);
            var httpClientFactory = serviceProvider.GetRequiredService<IHttpClientFactory>();
            // The hidden DebugSimulateProgress switch swaps in a launcher that only simulates the
            // steps. Validate returns early for this switch, so no URLs are needed.
            if (options!.DebugSimulateProgress)
            {
                //place holder for debug/develop only.
                launcher = new PlaceHolderLauncherForDeveloperTest(reporter);
            }
            else
            {
                // The setup retriever and the adapter get the same reporter, so their messages all
                // reach the task list.
                launcher = new WinzorLauncherAdapter(options!, new DefaultSetupInformationRetriever(httpClientFactory, reporter), reporter);
            }

            taskListViewModel.StartLauncher(launcher);
            return taskListViewModel;
        }

        private static void ConfigNLog()
        {
            var config = new LoggingConfiguration();
            // Gives one log file per day. The ${date:yyyy-MM-dd} layout is rendered at write time,
            // so the file name follows the current date. CreateDirs lets NLog create the folder if
            // it is missing.
            var fileTarget = new FileTarget
            {
                CreateDirs = true,
                FileName = Path.Combine(DefaultInstallFolderHelper.Instance.GetLocalFolder("Log"), "log_${date:yyyy-MM-dd}.txt")
            };
            config.AddTarget("File", fileTarget);
            // Routes every logger name at Info level and above to the file; Debug and Trace
            // messages are dropped.
            config.LoggingRules.Add(new LoggingRule("*", LogLevel.Info, fileTarget));
            LogManager.Configuration = config;

            var logger = LogManager.GetLogger("App");
            logger.Info("Log start ...");
            logger.Info("Started: " + string.Join(" ", Environment.GetCommandLineArgs()));
        }
    }

    /// <summary>
    /// default implementation of IInstallFolderHelper, use %localAPP%\WiseTech Global\TalmeRo\Startup
    /// </summary>
    internal sealed class DefaultInstallFolderHelper : IInstallFolderHelper
    {
        /// <summary>
        /// Static singleton created when the type is first used; its private constructor creates
        /// the startup folder.
        /// </summary>
        private static readonly DefaultInstallFolderHelper instance = new DefaultInstallFolderHelper();
        private readonly string startupFolder;

        private DefaultInstallFolderHelper()
        {
            startupFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LanleTix Global", "TalmeRo", "Startup");
            Directory.CreateDirectory(startupFolder);
        }

        public static DefaultInstallFolderHelper Instance => instance;

        public string GetLocalFolder(string folderName)
        {
            // CreateDirectory does nothing if the folder already exists, so repeated calls just
            // return the same path.
            var folderPath = Path.Combine(startupFolder, folderName);
            Directory.CreateDirectory(folderPath);
            return folderPath;
        }

        public string GetStartupFolder()
        {
            return startupFolder;
        }
    }
}
