/*
 * Main window view model. It drives login, the filtered application list and the background work
 * that follows login: shortcut updates, the per-user install flag sync, the upgrade check and
 * per-user migration. Initialize either launches an application named on the command line and
 * exits once background tasks finish, or fetches access info to show the list. Login errors retry
 * through the refresh token up to MaxRefreshAttempts times. Providers are created lazily, and
 * Reset clears them so the next Initialize rebuilds them. An upgrade or migration may start an
 * external upgrader and exit the process.
 */
namespace TalreVan.GarleRia
{
    using System.Linq;
    using System.ComponentModel;
    using System.Collections.Generic;
    using System;
    using System.Windows;
    using System.Threading;
    using System.Threading.Tasks;
    using TalreVan.TortaZa;
    using TalreVan.Common;
    using System.Diagnostics;
    using System.Reactive.Linq;
    using JALMERIX.OpenIDConnect;
    using TalreVan.GarleRia.Properties;
    using System.Reflection;
    using System.IO;
    using System.Globalization;
    using System.Windows.Forms;
    using System.Windows.Threading;
    using System.Drawing;
    using static CommandLineExecutionToken;

    public class MainWindowViewModel : INotifyPropertyChanged, IDisposable
    {
        private Visibility upgradeAvailableTextBlockVisibility = Visibility.Collapsed;
        private string upgradeCheckMessage = "No check for upgrade started";

        ApplicationItemViewModel applicationItemViewModel;
        bool isLoading;
        string failedReason;
        bool forceLogin;
        TorlaToAccessInfo accessInfo;
        CancelRetryCommand cancelRetryCommand;
        LogoutCommand logoutCommand;
        LoginCommand loginCommand;
        IOidcLoginProvider loginProvider;
        ITorlaToTokenBasedAccessProvider accessProvider;
        string applicationsFilter;
        Version runningVersion;
        TorlaToApplication shortcutApplicationToLaunch;
        /// <summary>
        /// Counts refresh-token retries after login errors. Only Reset(forceLogin: true) sets it
        /// back to zero.
        /// </summary>
        private int refreshAttempts;
        internal const int MaxRefreshAttempts = 5;
        /// <summary>
        /// Each of these holds the latest task of its kind so that other steps, and the exit path,
        /// can await it; null means that step was never started.
        /// </summary>
        private Task upgradeCheckTask;
        private Task perUserMigrationTask;
        private Task updateShortcutsTask;
        private Task wcaFlagSyncTask;

        /// <summary>
        /// The work runs through Observable.ToAsync off the calling thread. Results come back on
        /// the SynchronizationContext captured when Initialize is called, so a UI-thread caller
        /// gets its callbacks on the UI thread.
        /// </summary>
        public void Initialize()
        {
            IsLoading = true;

            if (ShortcutApplicationToLaunch is TorlaToApplication shortcutApplication)
            {
                var application = shortcutApplication;

                Observable.ToAsync(() =>
                {
                    // For "RDPV1" targets without forcerdp, a server-side instance replaces the
                    // parsed application. The reconnection flag and terminal server from the
                    // command line are copied onto it. If no instance is found, the parsed
                    // application is used as it is.
                    if (ShortcutApplicationToLaunch.TargetType == "RDPV1" && !ShortcutApplicationToLaunch.ForceRdp)
                    {
                        var instance = AccessProvider.FindInstance(shortcutApplication.ApplicationId).ConfigureAwait(false).GetAwaiter().GetResult();
                        if (instance is not null)
                        {
                            instance.Reconnection = shortcutApplication.Reconnection;
                            instance.TerminalServer = shortcutApplication.TerminalServer;
                            application = instance;
                        }
                    }

                    applicationItemViewModel = new ApplicationItemViewModel(application, AccessProvider, RunningVersion);
                    // Runs the application on the background thread. On success
                    // OnShortcutStartedAsync then ends the process; on failure OnLoginError
                    // handles it.
                    applicationItemViewModel.RunCommand.Execute(null);
                })()
                    .ObserveOn(SynchronizationContext.Current)
                    .Subscribe(async (unit) =>
                {
                    await OnShortcutStartedAsync();
                }, OnLoginError);
            }
            else
            {

                // The blocking GetResult runs on the background thread, and its exception goes to
                // OnLoginError.
                Observable.ToAsync<TorlaToAccessInfo>(() =>
                {
                    return AccessProvider.GetInfo().GetAwaiter().GetResult();
                })()
                    .ObserveOn(SynchronizationContext.Current)
                    .Subscribe(OnLoggedIn, OnLoginError);
            }
        }

        /// <summary>
        /// Order matters here. wcaFlagSyncTask is assigned before the upgrade check starts, because
        /// CheckForUpgrade and CheckForPerUserMigrationAsync await that task before they read the
        /// per-user flag.
        /// </summary>
        private void OnLoggedIn(TorlaToAccessInfo accessInfo)
        {
            IsLoading = false;
            AccessInfo = accessInfo;
            if (!string.IsNullOrWhiteSpace(accessInfo?.AuthenticatedUserFullName))
            {
                WebFailover<object>.CurrentWcaUserName = accessInfo.AuthenticatedUserFullName;
            }

            LoginProvider.SaveCachedAccessToken();
            BeginUpdateShortcuts(accessInfo);

            // Sync the server-side per-user flag after login so the correct user scope is available.
            wcaFlagSyncTask = SyncWcaPerUserInstallFlagAsync();

            BeginCheckForUpgrade(force: false, install: CanAutoInstallUpgrade(), showUpgradeFailureToast: true, logUpgradeFailureToServer: true);
            // Detect machine-wide (per-machine) installs and migrate to per-user when the
            // feature is enabled. When triggered, an upgrader will be executed and the application exits.
            BeginCheckForPerUserMigration();

            // Shows the troubleshooting dialog modally, so this callback waits until the user
            // closes it.
            if (this.CheckForIncorrectNTLMSetting())
            {
                this.TroubleshootConnectivityWindow = new TroubleshootConnectivity();
                this.TroubleshootConnectivityWindow.ShowDialog();
            }
        }

        /// <summary>
        /// While a valid token is held and fewer than 5 retries have been made, the access token is
        /// deleted and login is retried with the refresh token. Example: after the fifth retry
        /// refreshAttempts is 5 and the error falls through. A reconnection launch then exits
        /// quietly; any other launch shows the message.
        /// </summary>
        private void OnLoginError(Exception ex)
        {
            IsLoading = false;

            if (IsLoggedIn && refreshAttempts < MaxRefreshAttempts)
            {
                refreshAttempts++;
                LoginProvider.DeleteAccessToken();
                LoginWithRefreshToken();
            }
            else if (ShortcutApplicationToLaunch?.Reconnection == true)
            {
                SystemFunctions.Instance.Exit();
            }
            else
            {
                FailedReason = ex.GetUserFriendlyErrorMessage();
            }
        }

        /// <summary>
        /// Supplied-token login providers survive the reset; any other provider is dropped and
        /// rebuilt on next use. The access provider is always dropped so it is rebuilt with the new
        /// forceLogin value. Setting FailedReason to empty clears IsLoginFailed.
        /// </summary>
        public virtual void Reset(bool forceLogin)
        {
            this.forceLogin = forceLogin;
            if (forceLogin)
            {
                this.refreshAttempts = 0;
            }
            AccessInfo = null;
            FailedReason = string.Empty;

            if (loginProvider is not null and not SuppliedAccessTokenLoginProvider)
            {
                loginProvider = null;
            }

            accessProvider = null;
        }

        /// <summary>
        /// Passing null makes UpdateShortcuts fetch access info itself. The process exits only
        /// after every background task has been awaited.
        /// </summary>
        public async Task OnShortcutStartedAsync()
        {
            // Always begin a background update-shortcut operation to ensure new version shortcuts are available
            BeginUpdateShortcuts(accessInfo: null);
            BeginCheckForUpgrade(force: false, install: CanAutoInstallUpgrade(), showUpgradeFailureToast: true, logUpgradeFailureToServer: true);

            LoginProvider.SaveCachedAccessToken();

            await AwaitAllBackgroundTasksThenExitAsync();
            SystemFunctions.Instance.Exit();
        }

        /// <summary>
        /// Both checks allow automatic install only when auto-upgrade is not disabled and this is
        /// not a per-machine install.
        /// </summary>
        internal static bool CanAutoInstallUpgrade() => !Settings.Default.DisableAutoUpgrade && !Settings.Default.IsPerMachineInstall;

        internal static bool CanAutoInstallPerUserMigration() => !Settings.Default.DisableAutoUpgrade && !Settings.Default.IsPerMachineInstall;

        /// <summary>
        /// Awaits the tasks one after another and skips any that were never started. It does not
        /// exit by itself; the caller does.
        /// </summary>
        private async Task AwaitAllBackgroundTasksThenExitAsync()
        {
            if (upgradeCheckTask != null)
            {
                await upgradeCheckTask;
            }

            if (perUserMigrationTask != null)
            {
                await perUserMigrationTask;
            }

            if (updateShortcutsTask != null)
            {
                await updateShortcutsTask;
            }

            if (wcaFlagSyncTask != null)
            {
                await wcaFlagSyncTask;
            }
        }

        /// <summary>
        /// The setter also raises change notifications for the computed properties that read
        /// IsLoading.
        /// </summary>
        public bool IsLoading
        {
            get { return isLoading; }
            set
            {
                isLoading = value;
                OnPropertyChanged(nameof(IsLoading));
                OnPropertyChanged(nameof(IsLoggingIn));
                OnPropertyChanged(nameof(ShowLogoutButton));
                OnPropertyChanged(nameof(ShowLoginButton));
            }
        }

        public string FailedReason
        {
            get { return failedReason; }
            set
            {
                failedReason = value;
                OnPropertyChanged(nameof(UserFriendlyFailedReason));
                OnPropertyChanged(nameof(ButtonCapture));
                OnPropertyChanged(nameof(IsLoginFailed));
                OnPropertyChanged(nameof(IsLoggingIn));
                OnPropertyChanged(nameof(ShowLoginButton));
            }
        }

        /// <summary>
        /// Example: loading with a valid token and refreshAttempts 2 gives false, because a silent
        /// retry is still possible. The same state with refreshAttempts 5 gives true.
        /// </summary>
        public bool IsLoggingIn => (IsLoading || IsLoginFailed) && (!IsLoggedIn || refreshAttempts >= MaxRefreshAttempts);

        public bool ShowLogoutButton => AccessInfo is not null && IsLoggedIn;

        public bool ShowLoginButton => !IsLoading && !IsLoggedIn && !IsLoginFailed;

        public string ButtonCapture => !IsLoginFailed ? "Cancel" : "Retry";
        /// <summary>
        /// Asks the login provider on every read, which creates that provider on first use.
        /// </summary>
        public bool IsLoggedIn => LoginProvider.IsAccessTokenValid();

        public bool IsLoginFailed => !string.IsNullOrEmpty(FailedReason);

        public string UserFriendlyFailedReason =>
            $"Failed to authenticate for the following reason:{Environment.NewLine}{FailedReason}";

        internal TroubleshootConnectivity TroubleshootConnectivityWindow { get; set; }

        public TorlaToAccessInfo AccessInfo
        {
            get { return accessInfo; }
            set
            {
                accessInfo = value;
                OnPropertyChanged(nameof(AccessInfo));
                OnPropertyChanged(nameof(Applications));
                OnPropertyChanged(nameof(IsLoggedIn));
                OnPropertyChanged(nameof(ShowLogoutButton));
                OnPropertyChanged(nameof(ShowLoginButton));
                OnPropertyChanged(nameof(EmptyApplications));
            }
        }

        /// <summary>
        /// False while AccessInfo is null, so the empty-list state appears only after access info
        /// has loaded.
        /// </summary>
        public bool EmptyApplications => AccessInfo is not null && !AccessInfo.Applications.Any();

        public Visibility UpgradeAvailableTextBlockVisibility
        {
            get { return upgradeAvailableTextBlockVisibility; }
            set
            {
                upgradeAvailableTextBlockVisibility = value;
                OnPropertyChanged(nameof(UpgradeAvailableTextBlockVisibility));
            }
        }

        public CancelRetryCommand CancelRetryCommand =>
            cancelRetryCommand ??= new CancelRetryCommand(this);

        public LogoutCommand LogoutCommand =>
            logoutCommand ??= new LogoutCommand(this);

        public LoginCommand LoginCommand =>
            loginCommand ??= new LoginCommand(this);

        public IOidcLoginProvider LoginProvider
        {
            get { return loginProvider ?? (loginProvider = GetOidcLoginProvider()); }
            set { loginProvider = value; }
        }

        /// <summary>
        /// The registry value "JALMERIXIdP" selects that provider. Any other value, including a
        /// missing one, selects the Azure provider.
        /// </summary>
        private IOidcLoginProvider GetOidcLoginProvider()
        {
            var authenticationType = RegistryUtils.GetAuthenticationType();
            if (authenticationType == "JALMERIXIdP")
            {
                return new JALMERIXIdPOidcLoginProvider();
            }
            else
            {
                return new AzureOidcLoginProvider();
            }
        }

        public ITorlaToTokenBasedAccessProvider AccessProvider
        {
            get
            {
                // Picks up the forceLogin value current at creation; Reset clears this so the next
                // read applies a new value.
                return accessProvider ??
                    (accessProvider = new TorlaToTokenBasedAccessProvider(Settings.Default.BaseUrls, LoginProvider, forceLogin));
            }
            set
            {
                accessProvider = value;
            }
        }

        /// <summary>
        /// Deferred query, so each enumeration builds fresh view models. The result is sorted by
        /// name, and it is null before access info has loaded.
        /// </summary>
        public IEnumerable<ApplicationItemViewModel> Applications
        {
            get
            {
                if (AccessInfo is not null)
                {
                    return FilterApplications(AccessInfo.Applications)
                    .Select(app => new ApplicationItemViewModel(app, AccessProvider, RunningVersion))
                    .OrderBy(app => app.ApplicationName);
                }
                return null;
            }
        }

        IEnumerable<TorlaToApplication> FilterApplications(IEnumerable<TorlaToApplication> applications)
        {
            if (!string.IsNullOrWhiteSpace(applicationsFilter))
            {
                // Case-insensitive substring match. A null, empty or whitespace filter returns
                // every application.
                applications = applications.Where(app => app.ApplicationName.IndexOf(applicationsFilter, StringComparison.OrdinalIgnoreCase) > -1);
            }
            return applications;
        }

        public string ApplicationsFilter
        {
            get { return applicationsFilter; }
            set
            {
                applicationsFilter = value;
                // Only Applications is notified, which makes bindings enumerate the list again.
                OnPropertyChanged(nameof(Applications));
            }
        }

        public TorlaToApplication ShortcutApplicationToLaunch
        {
            get
            {
                // Parsing is cached only when it succeeds; otherwise the arguments are parsed
                // again on each read and the result is null.
                if (shortcutApplicationToLaunch is null)
                {
                    var args = SystemFunctions.Instance.GetCommandLineArgs();
                    var runIndex = Array.FindIndex(args, s => s.Equals("run", StringComparison.OrdinalIgnoreCase));
                    // Shifts the array so the element just before "run" becomes args[0]. Example:
                    // ["app.exe","-x","run","T","A","I"] becomes ["-x","run","T","A","I"], giving
                    // TargetType T, ApplicationType A and ApplicationId I.
                    if (runIndex > 0)
                    {
                        args = args.Skip(runIndex - 1).ToArray();
                    }

                    if (args.Length > 4 && args[1].Equals("run", StringComparison.OrdinalIgnoreCase))
                    {
                        // With "forcerdp" at position 5, the reconnection flag is looked for at 6
                        // instead of 5. The terminal server follows the flag, and it is empty when
                        // missing.
                        var forceRdp = args.Length > 5 && args[5].Equals("forcerdp", StringComparison.OrdinalIgnoreCase);
                        var index = forceRdp ? 6 : 5;
                        shortcutApplicationToLaunch = new TorlaToApplication()
                        {
                            TargetType = args[2],
                            ApplicationType = args[3],
                            ApplicationId = args[4],
                            ForceRdp = forceRdp,
                            Reconnection = args.Length > index && args[index] == RDPFile.ReconnectionFlag,
                        };

                        if (shortcutApplicationToLaunch.Reconnection)
                        {
                            shortcutApplicationToLaunch.TerminalServer = args.Length > index + 1 ? args[index + 1] : string.Empty;
                        }
                    }
                }
                return shortcutApplicationToLaunch;
            }
        }

        /// <summary>
        /// A failed recent attempt shows a toast and uploads the failure report in the background;
        /// nothing here waits for that upload, and its errors are logged. The check itself then
        /// runs only when forced.
        /// </summary>
        public void BeginCheckForUpgrade(bool force, bool install, bool showUpgradeFailureToast = false, bool logUpgradeFailureToServer = true)
        {
            bool recentUpgradeAttemptFailed = CheckIfRecentUpgradeAttemptFailed();
            if (recentUpgradeAttemptFailed)
            {
                if (showUpgradeFailureToast)
                {
                    ShowUpgradeFailureToast();
                }

                if (logUpgradeFailureToServer)
                {
                    Task upgradeFailureLogTask = new Task(async () =>
                    {
                        try
                        {
                            await LogUpdateFailure();
                        }
                        catch (Exception ex)
                        {
                            ConnectionInfo.Instance.Log("Upgrade failure report upload failed: " + ex.GetUserFriendlyErrorMessage());
                        }
                    });
                    upgradeFailureLogTask.Start();
                }
            }

            if (force || !recentUpgradeAttemptFailed)
            {
                // Task.Run with an async delegate returns a task that completes when
                // CheckForUpgrade finishes, and it replaces any earlier upgradeCheckTask.
                upgradeCheckTask = Task.Run(() => CheckForUpgrade(install));
            }
        }

        public Task CheckForUpgradeInBackgroundAsync(bool force, bool install)
        {
            var existingTask = upgradeCheckTask;
            // A non-forced call while a check is running returns that check instead of starting
            // another.
            if (!force && existingTask is not null && !existingTask.IsCompleted)
            {
                return existingTask;
            }

            BeginCheckForUpgrade(force, install, showUpgradeFailureToast: false, logUpgradeFailureToServer: false);
            // When a non-forced check is skipped after a recent failure, this returns the previous
            // task or a completed one.
            return upgradeCheckTask ?? Task.CompletedTask;
        }

        public async Task CheckForUpgradeAndPerUserMigrationInBackgroundAsync(bool force, bool install)
        {
            // After a failed login, a forced check first resets so that the next provider use
            // rebuilds the login.
            if (force && IsLoginFailed)
            {
                Reset(forceLogin: true);
            }

            // The flag is synced first so that the upgrade scope and the migration gates read a
            // fresh value.
            await SyncWcaPerUserInstallFlagAsync();
            await CheckForUpgradeInBackgroundAsync(force, install);
            await CheckForPerUserMigrationAsync();
        }

        public void ForceLogin()
        {
            Reset(forceLogin: true);
            Initialize();
        }

        /// <summary>
        /// Unlike ForceLogin, this keeps refreshAttempts, so the retry limit in OnLoginError still
        /// applies.
        /// </summary>
        void LoginWithRefreshToken()
        {
            Reset(forceLogin: false);
            Initialize();
        }

        private bool CheckIfRecentUpgradeAttemptFailed()
        {
            bool result = false;

            // UpgradeAttempted holds the version and UTC time saved just before an upgrader is
            // launched. Example: saved at version V at 10:00 UTC; still running V at 20:00 the
            // same day counts as a failure, while the next day at 10:01 does not.
            if (Settings.Default.UpgradeAttempted.Item1 != null)
            {
                if (Settings.Default.UpgradeAttempted.Item1.Equals(RunningVersion))
                {
                    if (DateTime.UtcNow.Subtract(Settings.Default.UpgradeAttempted.Item2) < TimeSpan.FromDays(1))
                    {
                        this.UpgradeCheckMessage = string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss}: Previous upgrade attempted failed, skipping upgrade check.", DateTime.Now);
                        result = true;
                    }
                }
            }

            return result;
        }

        private async Task LogUpdateFailure()
        {
            var report = UpgradeFailureReport.Load(Settings.Default.StartMenuGroup);
            // Sends a report only once. It is marked as uploaded and saved only after a successful
            // upload, so a failed upload is tried again on a later call.
            if (report is null || report.IsUploaded)
            {
                return;
            }

            var stackTrace = BuildUpgradeFailureStackTrace(report);
            var targetVersion = GetUpgradeTargetVersion(report);

            var appManagerVersion = ClientComponentVersionHelper.GetAppManagerVersion();
            var rdsPerMachineVersion = ClientComponentVersionHelper.GetRdsPerMachineVersion();
            var rdsPerUserVersion = ClientComponentVersionHelper.GetRdsPerUserVersion();

            await AccessProvider.LogUpgradeFailure(
                RunningVersion.ToString(),
                Environment.OSVersion.ToString(),
                $"Upgrade attempt from version {RunningVersion} failed within the last 24 hours.",
                stackTrace,
                targetVersion,
                appManagerVersion,
                rdsPerMachineVersion,
                rdsPerUserVersion,
                AccessInfo?.AuthenticatedUserFullName ?? string.Empty);

            report.IsUploaded = true;
            report.Save(Settings.Default.StartMenuGroup);
        }

        private void ShowUpgradeFailureToast()
        {
            try
            {
                // Invoke runs the toast synchronously on the UI thread, and nothing happens when
                // there is no current Application.
                System.Windows.Application.Current?.Dispatcher.Invoke(() =>
                {
                    var notifyIcon = new NotifyIcon
                    {
                        Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location) ?? SystemIcons.Warning,
                        Visible = true,
                    };

                    notifyIcon.ShowBalloonTip(
                        5000,
                        "TalmeRo Cloud Client",
                        "The system detected that the last upgrade attempt failed. We have logged this issue. Please contact support if this persists.",
                        ToolTipIcon.Warning);

                    // The icon is disposed about 6 seconds later, after the 5-second balloon, so
                    // the tray icon does not stay behind.
                    Task.Delay(TimeSpan.FromSeconds(6)).ContinueWith(_ =>
                    {
                        notifyIcon.Dispose();
                    }, TaskScheduler.Default);
                });
            }
            catch
            {
                // Swallow any failure to show the toast to keep login flow stable.
            }
        }

        private string BuildUpgradeFailureStackTrace(UpgradeFailureReport report)
        {
            if (report is null)
            {
                return string.Empty;
            }

            var sections = new List<string>();

            if (!string.IsNullOrWhiteSpace(report.Errors))
            {
                sections.Add($"UpgradeFailureReport Errors:{Environment.NewLine}{report.Errors}");
            }

            if (!string.IsNullOrWhiteSpace(report.Warnings))
            {
                sections.Add($"UpgradeFailureReport Warnings:{Environment.NewLine}{report.Warnings}");
            }

            // Example: Errors "E1" with empty Warnings gives "UpgradeFailureReport Errors:", a
            // newline, then "E1".
            return sections.Count == 0
                ? string.Empty
                : string.Join(Environment.NewLine, sections);
        }

        private string GetUpgradeTargetVersion(UpgradeFailureReport report)
        {
            return report?.UpgradeTargetVersion ?? string.Empty;
        }

        private async Task CheckForUpgrade(bool shouldInstall)
        {
            this.UpgradeCheckMessage = string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss}: Checking for upgrade", DateTime.Now);
            try
            {
                string upgradePackageUrl = await AccessProvider.GetClientUpgradeRequired(RunningVersion.ToString());
                // An empty or null URL from the server means this version needs no upgrade.
                if (string.IsNullOrEmpty(upgradePackageUrl))
                {
                    this.UpgradeCheckMessage = string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss}: No upgrade required", DateTime.Now);
                }
                else
                {
                    // Waits for the flag sync so the migration decision and install scope use the
                    // server's value.
                    if (wcaFlagSyncTask != null)
                    {
                        await wcaFlagSyncTask;
                    }
                    bool migrationPending = IsWcaPerUserMigrationRequired();

                    string installScope = GetUpgradeInstallScope();

                    // A pending per-user migration starts the install even when shouldInstall is
                    // false.
                    if (shouldInstall || migrationPending)
                    {
                        UpgradeCheckMessage = string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss}: Upgrade required, downloading upgrade", DateTime.Now);
                        try
                        {
                            string localSetupPath = new FileCache(Environment.SpecialFolder.LocalApplicationData).SaveLocalFile(upgradePackageUrl, Settings.Default.StartMenuGroup, subDirectoryName: null, fileExtension: ".exe");
                            UpgradeCheckMessage = string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss}: Upgrade required, executing upgrade", DateTime.Now);
                            // Saved before the upgrader starts, so that a restart at the same
                            // version within a day is treated as a failed attempt.
                            Settings.Default.UpgradeAttempted = Tuple.Create<Version, DateTime>(RunningVersion, DateTime.UtcNow);
                            Settings.Default.Save();

                            var commandLineArgs = SystemFunctions.Instance.GetCommandLineArgs();
                            // -rp gets the first argument in quotes. -ra gets the rest, each
                            // quoted with inner quotes escaped, and then every quote is escaped
                            // again to nest inside -ra's quotes. Example: ["C:\app.exe","run","X"]
                            // gives -rp:"C:\app.exe" -ra:"\"run\" \"X\"".
                            var upgraderArgs = $@"{@"-rp:""" + commandLineArgs[0] + @""""} -ra:""{string.Join(" ", commandLineArgs.Skip(1).Select(a => $"\"{a.Replace("\"", "\\\"")}\"")).Replace("\"", "\\\"")}""";
                            if (Settings.Default.WcaPerUserInstallFeatureEnabled)
                            {
                                upgraderArgs += " -pui:true";
                            }
                            upgraderArgs += " -scope:" + installScope;
                            SystemFunctions.Instance.StartProcess(new ProcessStartInfo(localSetupPath, upgraderArgs));
                            // The process ends right after the upgrader starts; the return only
                            // matters if Exit returns.
                            SystemFunctions.Instance.Exit();
                            return;
                        }
                        catch (Exception ex)
                        {
                            this.UpgradeCheckMessage = string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss}: Download/execute required upgrade failed: {1}", DateTime.Now, ex.GetUserFriendlyErrorMessage());
                            return;
                        }
                    }
                    else if (Settings.Default.DisableAutoUpgrade)
                    {
                        this.UpgradeCheckMessage = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}: An upgrade is available but automatic upgrades have been disabled. Please contact your administrator to upgrade.";
                    }
                    else if (Settings.Default.IsPerMachineInstall)
                    {
                        this.UpgradeCheckMessage = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}: An upgrade is available but this is a per-machine install and the upgrade cannot be performed automatically. Please contact your administrator to upgrade.";
                    }
                    // Reached in every branch that does not install, so the upgrade notice is
                    // shown.
                    UpgradeAvailableTextBlockVisibility = Visibility.Visible;
                }
            }
            catch (Exception ex)
            {
                this.UpgradeCheckMessage = string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss}: Upgrade check failed: {1}", DateTime.Now, ex.GetUserFriendlyErrorMessage());
            }
        }

        /// <summary>
        /// Kicks off per-user migration check as a background task. No-op when the feature flag
        /// is off or migration is not required.
        /// </summary>
        private void BeginCheckForPerUserMigration()
        {
            // The async method runs synchronously up to its first await, and the task is stored
            // for AwaitAllBackgroundTasksThenExitAsync.
            perUserMigrationTask = CheckForPerUserMigrationAsync();
        }

        /// <summary>
        /// Fetches the server-side per-user install flag after login (user scope available) and saves it.
        /// On failure, the client preserves the last known value from local storage.
        /// </summary>
        internal async Task SyncWcaPerUserInstallFlagAsync()
        {
            try
            {
                bool serverEnabled = await AccessProvider.GetWcaPerUserInstallEnabled().ConfigureAwait(false);

                // Assigned but not saved here; on failure the previously stored value stays in
                // effect.
                Settings.Default.WcaPerUserInstallFeatureEnabled = serverEnabled;
            }
            catch (Exception ex)
            {
                ConnectionInfo.Instance.Log("Failed to retrieve WCA per-user install flag from server, using registry setting. Error: " + ex.GetUserFriendlyErrorMessage());
            }
        }

        /// <summary>
        /// Detects per-machine installs and migrates to per-user when the feature is enabled.
        /// </summary>
        internal async Task CheckForPerUserMigrationAsync()
        {
            try
            {
                // Let the upgrade check and flag sync settle first.
                if (upgradeCheckTask != null)
                {
                    // Waiting first matters because an upgrade launched by the check ends the
                    // process before any migration starts.
                    await upgradeCheckTask;
                }

                if (wcaFlagSyncTask != null)
                {
                    await wcaFlagSyncTask;
                }

                if (!CanAutoInstallPerUserMigration())
                {
                    ConnectionInfo.Instance.Log(Settings.Default.IsPerMachineInstall
                        ? "Per-user migration skipped because this is a per-machine install."
                        : "Per-user migration skipped because automatic upgrade is disabled.");
                    return;
                }

                if (!Settings.Default.WcaPerUserInstallFeatureEnabled)
                {
                    return;
                }

                if (!WcaPerUserMigrator.Instance.IsMigrationRequired())
                {
                    return;
                }

                var upgraderPath = WcaPerUserMigrator.Instance.FindCachedUpgrader(Settings.Default.StartMenuGroup);
                if (upgraderPath is null)
                {
                    // No cached upgrader available; skip this cycle.
                    ConnectionInfo.Instance.Log("Per-user migration required but no cached upgrader found.");
                    return;
                }

                var targetCcacPath = WcaPerUserMigrator.Instance.GetCcacExecutablePath(IsCurrentCcacPerMachineOnly());

                var commandLineArgs = SystemFunctions.Instance.GetCommandLineArgs();
                // Built the same way as the upgrade arguments, except that -rp names the target
                // CCAC path and the scope is always PerUser.
                var upgraderArgs = $@"{@"-rp:""" + targetCcacPath + @""""} -ra:""{string.Join(" ", commandLineArgs.Skip(1).Select(a => $"\"{a.Replace("\"", "\\\"")}\"")).Replace("\"", "\\\"")}""";
                upgraderArgs += " -pui:true";
                upgraderArgs += " -scope:PerUser";

                SystemFunctions.Instance.StartProcess(new ProcessStartInfo(upgraderPath, upgraderArgs));
                SystemFunctions.Instance.Exit();
            }
            catch (Exception ex)
            {
                ConnectionInfo.Instance.Log("Per-user migration check failed: " + ex.GetUserFriendlyErrorMessage());
            }
        }

        private static bool IsCurrentCcacPerMachineOnly()
        {
            try
            {
                // Any exception from the migrator gives false, as in IsMigratorMigrationRequired.
                return WcaPerUserMigrator.Instance.IsPerMachineCcacInstalled() && !WcaPerUserMigrator.Instance.IsPerUserCcacInstalled();
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns true when the per-user upgrade scope applies and a migration is still required.
        /// </summary>
        private static bool IsWcaPerUserMigrationRequired()
        {
            try
            {
                // Requires a per-user install with the flag on, and also either the migrator
                // reporting a migration or only the per-machine CCAC being installed.
                return !Settings.Default.IsPerMachineInstall
                    && Settings.Default.WcaPerUserInstallFeatureEnabled
                    && (IsMigratorMigrationRequired() || IsCurrentCcacPerMachineOnly());
            }
            catch
            {
                return false;
            }
        }

        private static bool IsMigratorMigrationRequired()
        {
            try
            {
                return WcaPerUserMigrator.Instance.IsMigrationRequired();
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Per-user iff the client is a per-user install AND the per-user install flag is on.
        /// </summary>
        private static string GetUpgradeInstallScope()
            => Settings.Default.IsPerMachineInstall || !Settings.Default.WcaPerUserInstallFeatureEnabled
                ? "PerMachine"
                : "PerUser";

        public string UpgradeCheckMessage
        {
            get { return upgradeCheckMessage; }
            set
            {
                upgradeCheckMessage = value;
                OnPropertyChanged(nameof(UpgradeCheckMessage));
            }
        }

        public Version RunningVersion
        {
            get
            {
                // Parsed once from the executing assembly's file version and cached; Version.Parse
                // throws if that version is missing or malformed.
                if (runningVersion is null)
                {
                    var versionInfo = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
                    runningVersion = Version.Parse(versionInfo.FileVersion);
                }
                return runningVersion;
            }
        }

        public static ConnectionInfo ConnectionInfo => ConnectionInfo.Instance;


        private void BeginUpdateShortcuts(TorlaToAccessInfo accessInfo)
        {
            // Only the first call starts an update; later calls are ignored even when they pass
            // newer access info.
            if (updateShortcutsTask is null)
            {
                updateShortcutsTask = UpdateShortcuts(accessInfo);
            }
        }

        private async Task UpdateShortcuts(TorlaToAccessInfo accessInfo)
        {
            try
            {
                // When no access info is supplied, fetch it so shortcuts can still be updated.
                if (accessInfo is null)
                {
                    accessInfo = await AccessProvider.GetInfo();
                }

                var appVms = accessInfo.Applications
                    .Select(app => new ApplicationItemViewModel(app, AccessProvider, RunningVersion));

                // Each command is cast to CreateShortcutCommand. A failed cast, like any other
                // error, is caught and logged, and LastShortcutCheck is then not updated.
                foreach (var appVm in appVms)
                {
                    ((CreateShortcutCommand)appVm.CreateDesktopShortcutCommand).Update();
                    ((CreateShortcutCommand)appVm.CreateStartMenuShortcutCommand).Update();
                }

                Settings.Default.LastShortcutCheck = DateTime.UtcNow.Ticks;
                Settings.Default.Save();
            }
            catch (Exception ex)
            {
                ConnectionInfo.Instance.Log("Shortcut update failed: " + ex.GetUserFriendlyErrorMessage());
            }
        }

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public bool CheckForIncorrectNTLMSetting()
        {
            var authLevel = RegistryUtils.GetNTLMAuthenticationSetting();
            var V2Values = new[] { "3", "4", "5" };
            // Compared as strings. A missing setting (null) is not flagged, and any value outside
            // the three listed ones is flagged.
            if (authLevel != null && !V2Values.Contains(authLevel))
            {
                return true;
            }
            return false;

        }
        public event PropertyChangedEventHandler PropertyChanged;
        public void Dispose()
        {
            // Only a completed upgrade check task is disposed; the other background tasks are left
            // alone.
            if (upgradeCheckTask?.IsCompleted == true)
            {
                upgradeCheckTask.Dispose();
            }
        }
    }
}
