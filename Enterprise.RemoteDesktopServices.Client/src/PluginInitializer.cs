/*
 * Runs once when the host loads the plugin. It checks the requested client entry and hooks
 * assembly resolution and process-wide exception reporting. Next it registers a handler for every
 * four-letter message code, and only then records the client entry. Later calls return early,
 * reporting an error if they bring a different entry. Any exception inside Do goes to
 * UserNotification.ReportUnhandledException instead of propagating. The DEBUG-only members let
 * tests detach the handlers, call them directly or inject an action.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;

namespace Enterprise.RemoteDesktopServices.Client
{
    static class PluginInitializer
    {
        /// <summary>
        /// Set only through the DEBUG-only setter and run by DoBeforeInitializingMessageHandlers; a
        /// null value means there is nothing to run.
        /// </summary>
        static Action actionBeforeInitializingMessageHandlers;

        public static void Do(ClientEntry clientEntry)
        {
            // Exceptions thrown inside this method will be silently ignored :(
            // This method is auto-called by CargoWise One during launch process somewhere after Assembly.Load.
            // If exception is thrown inside, this method won't be called again and application will fail silently.
            // We need to catch it explicitly and show it to the user.

            try
            {
                // A repeated call never registers anything twice. The same entry returns quietly;
                // a different one is logged with the stack trace and shown, and the first entry is
                // kept.
                if (ClientExtensions.Initialized)
                {
                    if (ClientExtensions.Entry != clientEntry)
                    {
                        string message = $"Client entry is being set to a different value [{clientEntry}] (from [{ClientExtensions.Entry}]), which is unexpected.";
                        UserNotification.WriteError(message + " StackTrace:\r\n" + Environment.StackTrace, null);
                        UserNotification.ShowError(message);
                    }

                    return;
                }

                // None is refused before any global handler is attached, so nothing is left half
                // set up.
                if (clientEntry == ClientEntry.None)
                {
                    string message = $"Invalid client entry to initialize: [{clientEntry}].";
                    UserNotification.WriteError(message + " StackTrace:\r\n" + Environment.StackTrace, null);
                    UserNotification.ShowError(message);
                    return;
                }

                // These are attached before any message handler is constructed, so an assembly
                // that fails to load while the handlers are built can still be found in the plugin
                // folder.
                AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
                AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
                TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;
                UserNotification.WriteLog(nameof(PluginInitializer), "Exception handlers have been registered");

                // Handlers are registered before Entry is assigned; if registration throws, this
                // call never assigns Entry and the catch reports the failure.
                DoBeforeInitializingMessageHandlers();
                InitializeMessageDispatcher();
                UserNotification.WriteLog(nameof(PluginInitializer), "MessageDispatcher has been initialized");

                ClientExtensions.Entry = clientEntry;
                UserNotification.WriteLog(nameof(PluginInitializer), $"Client entry [{clientEntry}] has been initialized");

                UserNotification.WriteLog(nameof(PluginInitializer), $"Client version [{ClientExtensions.Version}]");
            }
            catch (TypeInitializationException ex) when (ex.InnerException is FileNotFoundException)
            {
                // A type whose static initializer failed because a file was missing points to a
                // broken install, hence the reinstall message; every other exception gets the
                // generic report below.
                UserNotification.ReportUnhandledException("Failed to initialize CargoWise Remote Desktop Services plugin. Please re-install the latest one.", ex);
            }
            catch (Exception ex)
            {
                UserNotification.ReportUnhandledException("WtsPlugin initial failed", ex);
            }
        }

        /// <summary>
        /// Maps each four-letter code to the object that answers it, for example "WTSC" to
        /// WTSClientAddressHandler; one handler instance per code is created here.
        /// </summary>
        static void InitializeMessageDispatcher()
        {
            MessageHandlers.Register("RDPA", new RemoteAppSettingsHandler());
            MessageHandlers.Register("URLA", new UrlAuthenticationRequiredHandler());
            MessageHandlers.Register("OPEN", new OpenFileHandler());
            MessageHandlers.Register("OFWR", new OpenFileWithReturnHandler());
            MessageHandlers.Register("OPSU", new OpenFileSupportedHandler());
            MessageHandlers.Register("OPST", new OpenFileStatusHandler());
            MessageHandlers.Register("OPFE", new OpenFileFetchHandler());
            MessageHandlers.Register("OPDI", new OpenFileDisposeHandler());
            MessageHandlers.Register("WURL", new WebUrlHandler());
            MessageHandlers.Register("FDSV", new SaveFileDialogHandler());
            MessageHandlers.Register("SAVE", new SaveFileHandler());
            MessageHandlers.Register("SVLG", new SaveLargeFileHandler());
            MessageHandlers.Register("FDOP", new OpenFileDialogHandler());
            MessageHandlers.Register("READ", new ReadFileHandler());
            MessageHandlers.Register("EGFP", new GetFolderPathHandler());
            MessageHandlers.Register("FDFB", new FolderBrowserDialogHandler());
            MessageHandlers.Register("DESK", new CreateDesktopShortcutHandler());
            MessageHandlers.Register("SOEM", new OutlookEmailSenderHandler());
            MessageHandlers.Register("CHFE", new CheckFileExistsHandler());
            MessageHandlers.Register("RUNP", new RunProgramHandler());
            MessageHandlers.Register("CLIP", new GetClientIPAddressMessageHandler());
            MessageHandlers.Register("SRPV", new ServerRDPVersionMessageHandler());
            MessageHandlers.Register("SMLR", new ServerMessageLoopReadyHandler());
            MessageHandlers.Register("KEEP", new RequestKeepAliveHandler());
            MessageHandlers.Register("LSTD", new ListDirectoryHandler());
            MessageHandlers.Register("FQMN", new GetFullyQualifiedMachineNameHandler());
            MessageHandlers.Register("CNRL", new CheckNetworkRoundLoopDelayHandler());
            MessageHandlers.Register("ULTT", new UpLinkThroughputTestHandler());
            MessageHandlers.Register("DRTL", new DragDropHandler());
            MessageHandlers.Register("CRPT", new CryptoApiHandler());
            MessageHandlers.Register("OIDC", new OIDCLoginHandler(null));
            MessageHandlers.Register("CANL", new CancelOIDCLoginHandler());
            MessageHandlers.Register("WCAA", new WCAAuthenticationHandler());
            MessageHandlers.Register("CWCE", new TalmeRoOneCleanExitMessageHandler());
            MessageHandlers.Register("STSM", new SystemToSystemTrustMessageHandler(null));
            MessageHandlers.Register("GMST", new GetAccessTokenForMicrosoftOffice365Handler());
            MessageHandlers.Register("WTSC", new WTSClientAddressHandler());
        }

        static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            var start = args.Name.IndexOf(",");
            var name = start >= 0 ? args.Name.Substring(0, start) : args.Name;
            var dll = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), name + ".dll");
            return File.Exists(dll) ? Assembly.LoadFile(dll) : null;
        }

        /// <summary>
        /// ExceptionObject is cast with as, so a thrown object that is not an Exception reaches the
        /// report as null; the title is the current client name followed by " Services Error".
        /// </summary>
        static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            UserNotification.ReportUnhandledException(ClientExtensions.GetCurrentClient() + " Services Error", e.ExceptionObject as Exception);
        }

        /// <summary>
        /// Reports task exceptions that no code observed, using the same title format as the domain
        /// handler.
        /// </summary>
        static void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            UserNotification.ReportUnhandledException(ClientExtensions.GetCurrentClient() + " Services Error", e.Exception);
        }

        /// <summary>
        /// Calls to DEBUG-only methods are removed from builds without DEBUG. This one detaches
        /// exactly the three handlers that Do attaches.
        /// </summary>
        [Conditional("DEBUG")]
        public static void UnregisterUnhandledExceptionHandlers()
        {
            AppDomain.CurrentDomain.AssemblyResolve -= CurrentDomain_AssemblyResolve;
            AppDomain.CurrentDomain.UnhandledException -= CurrentDomain_UnhandledException;
            TaskScheduler.UnobservedTaskException -= TaskScheduler_UnobservedTaskException;
        }

        [Conditional("DEBUG")]
        public static void CurrentDomain_UnhandledExceptionForTest(object sender, UnhandledExceptionEventArgs e)
        {
            CurrentDomain_UnhandledException(sender, e);
        }

        [Conditional("DEBUG")]
        public static void TaskScheduler_UnobservedTaskExceptionForTest(object sender, UnobservedTaskExceptionEventArgs e)
        {
            TaskScheduler_UnobservedTaskException(sender, e);
        }

        [Conditional("DEBUG")]
        public static void SetActionDoneBeforeInitializingMessageHandlers(Action action)
        {
            actionBeforeInitializingMessageHandlers = action;
        }

        [Conditional("DEBUG")]
        public static void DoBeforeInitializingMessageHandlers()
        {
            actionBeforeInitializingMessageHandlers?.Invoke();
        }
    }
}
