/*
 * Drives the main window's sign-in state, its filtered application list, upgrade checks, per-user
 * migration and shortcut upkeep. Initialize starts an upgrade check. With a saved user name and
 * password it then either launches the application named on the command line and exits, or fetches
 * access info into AccessInfo. The upgrade check, per-user migration, shortcut update and flag
 * sync tasks are kept in fields, and later steps await earlier ones;
 * WaitForAllBackgroundTasksAsync awaits all of them before a shortcut launch exits.
 * Settings.Default holds the shared credentials, upgrade attempts and flags.
 */
using System.Threading.Tasks;

namespace TalreVan.BelraTorLegacy
{
    using System;
    using System.ComponentModel;
    using System.Linq;
    using Properties;
    using System.Diagnostics;
    using System.Reflection;
    using System.Windows;
    using TalreVan.Common;
    using Application = System.Windows.Application;
    using System.Reactive.Linq;
    using TalreVan.TortaZa;
    using System.Collections.Generic;
    using System.Security;
    using System.Threading;
    using System.Reactive;


    public class MainWindowViewModel : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Every instance uses the single ConnectionInfo log; AboutWindow reads it for the
        /// clipboard copy.
        /// </summary>
        public static ConnectionInfo ConnectionInfo
        {
            get { return ConnectionInfo.Instance; }
        }

        private bool isLoading;
        private TorlaToAccessInfo accessInfo;
        /// <summary>
        /// Hidden until an upgrade check finds an upgrade that it does not install.
        /// </summary>
        private Visibility upgradeAvailableTextBlockVisibility = Visibility.Hidden;
        private LoginControlViewModel loginControlViewModel;
        private LogoutCommand logoutCommand;
        private ITorlaToAccessProvider accessProvider;
        /// <summary>
        /// Each stage of the upgrade check replaces this with a time-stamped status.
        /// </summary>
        private string upgradeCheckMessage = "No check for upgrade started";
        private string applicationsFilter;
        /// <summary>
        /// Backing field of ShortcutApplicationToLaunch; filled from the command line on first
        /// read, or replaced by a matching instance found on the server.
        /// </summary>
        private TorlaToApplication shortcutApplication;
        private Version runningVersion;
        /// <summary>
        /// Background work kept so that later steps and WaitForAllBackgroundTasksAsync can await
        /// it; each field is null until its task starts.
        /// </summary>
        private Task upgradeCheckTask;
        private Task perUserMigrationTask;
        private Task updateShortcutsTask;
        private Task wcaFlagSyncTask;

        public void Initialize()
        {
            // The first check is not forced, so a failed upgrade of this version in the last day
            // skips it, shows a notification and reports the failure to the server.
            BeginCheckForUpgrade(false, CanAutoInstallUpgrade(), true, true);
            // Automatic sign-in needs both a saved user name and a saved password; otherwise the
            // login form stays.
            if (!string.IsNullOrEmpty(Settings.Default.Username) &&
                Settings.Default.Password != null)
            {
                IsLoading = true;
                // Reading ShortcutApplicationToLaunch parses the command line; "prog run RDPV1
                // Desktop 42" gives TargetType "RDPV1", ApplicationType "Desktop" and
                // ApplicationId "42".
                if (this.ShortcutApplicationToLaunch != null)
                {
                    Observable.ToAsync(() =>
                        {
                            // For RDPV1 targets not forced to RDP, the provider looks up the
                            // instance by id, and a found instance replaces the command-line one.
                            // This code runs off the UI thread inside ToAsync, so the blocking
                            // GetResult does not block the UI.
                            if (this.ShortcutApplicationToLaunch.TargetType == "RDPV1" &&
                                !this.ShortcutApplicationToLaunch.ForceRdp)
                            {
                                var app = this.AccessProvider.FindInstance(this.ShortcutApplicationToLaunch.ApplicationId,
                                                                        Settings.Default.Username,
                                                                        Settings.Default.Password
                                                                            .ConvertToUnsecureString())
                                                           .ConfigureAwait(false).GetAwaiter().GetResult();
                                if (app != null)
                                    shortcutApplication = app;
                            }

                            // Built with the saved credentials, because no sign-in has taken
                            // place; its RunCommand launches the application.
                            new ApplicationItemViewModel(this.ShortcutApplicationToLaunch, this.AccessProvider,
                                                         Settings.Default.Username,
                                                         Settings.Default.Password,
                                                         Settings.Default.StartMenuGroup,
                                                         this.RunningVersion).RunCommand.Execute(null);
                        })()
                                      .ObserveOn(SynchronizationContext.Current)
                                      .Subscribe(OnShortcutStartedAsync, OnAutoLoginError); // Shortcut clicked

                    // Started alongside the launch and run only if the last shortcut check is more
                    // than a day old; OnShortcutStartedAsync waits for it before exiting.
                    BeginUpdateShortcuts(Settings.Default.Username, Settings.Default.Password);
                }
                else
                {
                    // Without a shortcut target this is the automatic sign-in: the access info
                    // arrives on the UI context and goes to OnAutoLogin, and errors go to
                    // OnAutoLoginError.
                    Observable.ToAsync(() => CachedTorlaToAccessInfo.GetInfoWithCache(this.AccessProvider,
                                                                                          Settings.Default.Username,
                                                                                          Settings.Default.Password,
                                                                                          Settings.Default.StartMenuGroup, //subdir
                                                                                          null,
                                                                                          "info"))()
                              .ObserveOn(SynchronizationContext.Current).Subscribe(OnAutoLogin, OnAutoLoginError);
                }
            }
        }

        /// <summary>
        /// Automatic upgrade needs auto-upgrade not disabled and an install that is not
        /// per-machine.
        /// </summary>
        internal static bool CanAutoInstallUpgrade()
        {
            return Settings.Default.DisableAutoUpgrade == false && 
                   Settings.Default.IsPerMachineInstall == false;
        }

        /// <summary>
        /// Same conditions as CanAutoInstallUpgrade, checked on their own before per-user
        /// migration.
        /// </summary>
        internal static bool CanAutoInstallPerUserMigration()
        {
            return Settings.Default.DisableAutoUpgrade == false && 
                   Settings.Default.IsPerMachineInstall == false;
        }

        public IDialogProvider DialogProvider { get; set; }

        internal void OnAutoLogin(TorlaToAccessInfo info)
        {
            // The credentials come from Settings, where Login saves them before calling here, so
            // automatic and manual sign-in both set them this way.
            this.LoggedInUserName = Settings.Default.Username;
            this.LoggedInPassword = Settings.Default.Password;
            this.IsLoading = false;
            // Assigning AccessInfo lists the applications or, if none are assigned, stores null
            // and keeps the login form with a message.
            this.AccessInfo = info;
            // Both run in the background; the migration task first waits for this flag sync and
            // for any upgrade check.
            BeginSyncWcaPerUserInstallFlag(LoggedInUserName);
            BeginCheckForPerUserMigration();
        }

        internal void BeginSyncWcaPerUserInstallFlag(string username)
        {
            this.wcaFlagSyncTask = this.SyncWcaPerUserInstallFlagAsync(username);
        }

        /// <summary>
        /// On success the flag is set in memory only, and a later Save persists it; on failure the
        /// stored value stays and the error is only logged.
        /// </summary>
        internal async Task SyncWcaPerUserInstallFlagAsync(string username)
        {
            try
            {
                var enabled = await this.AccessProvider.GetWcaPerUserInstallEnabled(username)
                                        .ConfigureAwait(false);
                Settings.Default.WcaPerUserInstallFeatureEnabled = enabled;
            }
            catch (Exception ex)
            {
                ConnectionInfo.Instance.Log(
                    "Failed to retrieve WCA per-user install flag from server, using registry setting. Error: " +
                    ex.GetUserFriendlyErrorMessage());
            }
        }

        /// <summary>
        /// Handles errors from both automatic and manual sign-in: the message goes to the login
        /// form and the loading state ends.
        /// </summary>
        internal void OnAutoLoginError(Exception ex)
        {
            this.LoginControlViewModel.OnLoginError(ex);
            this.IsLoading = false;
        }

        /// <summary>
        /// Rx OnNext handler called once the shortcut launch completes; it exits the process only
        /// after the background tasks have finished.
        /// </summary>
        public async void OnShortcutStartedAsync(Unit unit)
        {
            await WaitForAllBackgroundTasksAsync();
            SystemFunctions.Instance.Exit();
        }

        /// <summary>
        /// Awaits each task that has been started, in a fixed order; null fields are skipped.
        /// </summary>
        public async Task WaitForAllBackgroundTasksAsync()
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

        public bool IsLoading
        {
            get
            {
                return this.isLoading;
            }

            set
            {
                this.isLoading = value;
                this.OnPropertyChanged("IsLoading");
                // ShowLoginForm depends on IsLoading, so both notifications are raised.
                this.OnPropertyChanged("ShowLoginForm");
            }
        }

        public bool ShowLoginForm
        {
            get
            {
                // The login form shows only when the app is neither loading nor signed in.
                return !this.IsLoading && !this.IsLoggedIn;
            }
        }

        public bool IsLoggedIn
        {
            get
            {
                // Signed in means AccessInfo holds at least one application, because the setter
                // stores null for an empty list.
                return this.AccessInfo != null;
            }
        }

        internal TroubleshootConnectivity TroubleshootConnectivityWindow { get; set; }

        public TorlaToAccessInfo AccessInfo
        {
            get
            {
                return this.accessInfo;
            }

            set
            {
                // An access info without applications counts as a failed sign-in: nothing is
                // stored and the login form shows the message.
                if (value != null && !value.Applications.Any())
                {
                    this.accessInfo = null;
                    this.loginControlViewModel.LoginErrorMessage =
                        "No applications have been assigned to the specified user account.";
                }
                else
                {
                    this.accessInfo = value;

                    if (value != null)
                    {
                        // Every non-null assignment, including re-assigning the same value after a
                        // password change, asks for a shortcut update; the field is never reset,
                        // so only the first request in a process starts a task.
                        BeginUpdateShortcuts(value);
                    }
                }

                // Raising Applications makes the view read the list again, which builds new item
                // view models.
                this.OnPropertyChanged("AccessInfo");
                this.OnPropertyChanged("Applications");
                this.OnPropertyChanged("IsLoggedIn");
                this.OnPropertyChanged("ShowLoginForm");
            }
        }

        public string LoggedInUserName { get; set; }

        public SecureString LoggedInPassword { get; set; }

        public Visibility UpgradeAvailableTextBlockVisibility
        {
            get
            {
                return this.upgradeAvailableTextBlockVisibility;
            }

            set
            {
                this.upgradeAvailableTextBlockVisibility = value;
                this.OnPropertyChanged("UpgradeAvailableTextBlockVisibility");
            }
        }

        public LoginControlViewModel LoginControlViewModel
        {
            get
            {
                if (this.loginControlViewModel == null)
                {
                    // Created on first use with the saved user name, or an empty one, and a link
                    // back to this view model.
                    this.loginControlViewModel = new LoginControlViewModel()
                    {
                        UserName = Settings.Default.Username ?? string.Empty, MainWindowViewModel = this
                    };
                }

                return this.loginControlViewModel;
            }
        }

        public LogoutCommand LogoutCommand
        {
            get
            {
                return this.logoutCommand ?? (this.logoutCommand = new LogoutCommand(this));
            }
        }

        public ITorlaToAccessProvider AccessProvider
        {
            get
            {
                // On first use, creates a web provider over the configured base URLs unless the
                // setter has already supplied another provider.
                return this.accessProvider ??
                       (this.accessProvider = new WebTorlaToAccessProvider(Settings.Default.BaseUrls));
            }

            set
            {
                this.accessProvider = value;
            }
        }

        public IEnumerable<ApplicationItemViewModel> Applications
        {
            get
            {
                if (this.AccessInfo != null)
                {
                    // Each read builds new item view models from the filtered list, sorted by
                    // application name.
                    return FilterApplications(this.AccessInfo.Applications)
                        .Select(app => new ApplicationItemViewModel(app, this)).OrderBy(app => app.ApplicationName);
                }

                // Null while not signed in.
                return null;
            }
        }

        private IEnumerable<TorlaToApplication> FilterApplications(IEnumerable<TorlaToApplication> applications)
        {
            // A blank or whitespace filter keeps every application; otherwise the name must
            // contain the filter ignoring case, so "cal" matches "Calculator".
            if (!string.IsNullOrWhiteSpace(this.applicationsFilter))
            {
                applications = applications.Where(app => app.ApplicationName.IndexOf(this.applicationsFilter,
                                                                                  StringComparison.OrdinalIgnoreCase)
                                                            > -1);
            }

            return applications;
        }

        public string ApplicationsFilter
        {
            get
            {
                return this.applicationsFilter;
            }

            set
            {
                this.applicationsFilter = value;
                // Only Applications is raised, so typing in the Find window filters the list
                // again.
                this.OnPropertyChanged("Applications");
            }
        }

        public TorlaToApplication ShortcutApplicationToLaunch
        {
            get
            {
                // args[0] is the program; a shortcut call has the form program run TargetType
                // ApplicationType ApplicationId, optionally followed by forcerdp. The arguments
                // are parsed only while the field is null, so an instance found on the server is
                // kept.
                var args = SystemFunctions.Instance.GetCommandLineArgs();
                if (this.shortcutApplication == null && args.Length > 4 && args[1].Equals("run", StringComparison.OrdinalIgnoreCase))
                {
                    shortcutApplication = new TorlaToApplication()
                    {
                        TargetType = args[2],
                        ApplicationType = args[3],
                        ApplicationId = args[4],
                        ForceRdp = args.Length > 5 && args[5].Equals("forcerdp", StringComparison.OrdinalIgnoreCase)
                    };
                }

                return this.shortcutApplication;
            }

            set
            {
                shortcutApplication = value;
            }
        }

        public void BeginCheckForUpgrade(bool force, bool install, bool showUpgradeFailureToast = false, bool logUpgradeFailureToServer = true)
        {
            // True when an upgrade from the running version was started less than a day ago; still
            // running that version means the upgrade did not replace it.
            var upgradeAttemptFailed = CheckIfRecentUpgradeAttemptFailed();
            if (upgradeAttemptFailed)
            {
                if (showUpgradeFailureToast)
                {
                    ShowUpgradeFailureToast();
                }

                if (logUpgradeFailureToServer)
                {
                    // Sends the report in the background without keeping the task; upload errors
                    // are caught and logged.
                    new Task(async () =>
                    {
                        try
                        {
                            await this.LogUpdateFailure();
                        }
                        catch (Exception ex)
                        {
                            ConnectionInfo.Instance.Log("Upgrade failure report upload failed: " + ex.GetUserFriendlyErrorMessage());
                        }
                    }).Start();
                }
            }

            //Upgrade will happen so not logged on server yet, there will be infinite loop until up-to-date
            if (force || (!upgradeAttemptFailed))
            {
                // force overrides the recent-failure skip; Task.Run runs the check off the UI
                // thread, and the task is stored for later awaits.
                upgradeCheckTask = Task.Run(() => this.CheckForUpgrade(install));
            }

            // Separate from the upgrade check: an NTLM setting outside the accepted values opens
            // the troubleshooting window.
            if (this.CheckForIncorrectNTLMSetting())
            {
                this.TroubleshootConnectivityWindow = new TroubleshootConnectivity();
                this.TroubleshootConnectivityWindow.Show();
            }
        }

        public Task CheckForUpgradeInBackgroundAsync(bool force, bool install)
        {
            // A non-forced request while a check is running returns that check instead of starting
            // another; a forced request always starts a new one.
            Task existingTask = upgradeCheckTask;
            if (!force && existingTask != null && !existingTask.IsCompleted)
            {
                return existingTask;
            }

            BeginCheckForUpgrade(force, install, showUpgradeFailureToast: false, logUpgradeFailureToServer: false);
            // A non-forced request after a recent failure starts nothing, so the last stored task,
            // or a completed task, is returned.
            return upgradeCheckTask ?? Task.CompletedTask;
        }

        public async Task CheckForUpgradeAndPerUserMigrationInBackgroundAsync(bool force, bool install)
        {
            // The flag sync runs first because both the upgrade decision and the migration read
            // WcaPerUserInstallFeatureEnabled.
            await this.SyncWcaPerUserInstallFlagAsync(LoggedInUserName ?? Settings.Default.Username);
            await CheckForUpgradeInBackgroundAsync(force, install);
            await CheckForPerUserMigrationAsync();
        }


        private bool CheckIfRecentUpgradeAttemptFailed()
        {
            bool shouldSkip = false;

            if (Settings.Default.UpgradeAttempted.Item1 != null && Settings.Default.UpgradeAttempted.Item1.Equals(this.RunningVersion))
            {
                if (DateTime.UtcNow.Subtract(Settings.Default.UpgradeAttempted.Item2) < TimeSpan.FromDays(1))
                {
                    UpgradeCheckMessage = string.Format(
                        System.Globalization.CultureInfo.InvariantCulture,
                        "{0:yyyy-MM-dd HH:mm:ss}: Previous upgrade attempted failed, skipping upgrade check.",
                        DateTime.Now);
                    shouldSkip = true;
                }
            }

            return shouldSkip;
        }

        private async Task LogUpdateFailure()
        {

            // Nothing is sent when there is no report or it is already uploaded, so each report
            // reaches the server once.
            UpgradeFailureReport report = UpgradeFailureReport.Load(Settings.Default.StartMenuGroup);

            if (report == null || report.IsUploaded)
            {
                return;
            }

            string errorsString = BuildUpgradeFailureStackTrace(report);

            string targetVersion = GetUpgradeTargetVersion(report);

            string managerVersion = ClientComponentVersionHelper.GetAppManagerVersion();
            string perMachineVersion = ClientComponentVersionHelper.GetRdsPerMachineVersion();
            string perUserVersion = ClientComponentVersionHelper.GetRdsPerUserVersion();

            await this.AccessProvider.LogUpgradeFailure(
                this.RunningVersion.ToString(),
                Environment.OSVersion.ToString(),
                $"Upgrade attempt from version {this.RunningVersion} failed within the last 24 hours.",
                errorsString,
                targetVersion,
                managerVersion,
                perMachineVersion,
                perUserVersion,
                Settings.Default.Username ?? string.Empty);

            // Marked as uploaded only after the server call returns.
            report.IsUploaded = true;
            report.Save(Settings.Default.StartMenuGroup);
        }

        private string BuildUpgradeFailureStackTrace(UpgradeFailureReport report)
        {
            if (report == null)
            {
                return string.Empty;
            }

            var sections = new System.Collections.Generic.List<string>();
            if (!string.IsNullOrWhiteSpace(report.Errors))
            {
                sections.Add("UpgradeFailureReport Errors:");
                sections.Add(report.Errors);
            }

            if (!string.IsNullOrWhiteSpace(report.Warnings))
            {
                sections.Add("UpgradeFailureReport Warnings:");
                sections.Add(report.Warnings);
            }

            // Errors come before warnings, each under its title and joined by newlines; the result
            // is empty when both are blank.
            return sections.Count == 0 ? string.Empty : string.Join(Environment.NewLine, sections);
        }

        private string GetUpgradeTargetVersion(UpgradeFailureReport report)
        {
            return report?.UpgradeTargetVersion ?? string.Empty;
        }

        /// <summary>
        /// Asks the server for an upgrade URL for the running version, where an empty result means
        /// no upgrade. With a URL it waits for the flag sync, then installs if asked to or if
        /// per-user migration is required; otherwise it only records why and shows the upgrade
        /// notice.
        /// </summary>
        private async Task CheckForUpgrade(bool shouldInstall)
        {
            this.UpgradeCheckMessage = string.Format(
                System.Globalization.CultureInfo.InvariantCulture,
                "{0:yyyy-MM-dd HH:mm:ss}: Checking for upgrade",
                DateTime.Now);

            try
            {
                string upgradeFileUrl = await this.AccessProvider
                                                  .GetClientUpgradeRequired(this.RunningVersion.ToString());

                if (!string.IsNullOrEmpty(upgradeFileUrl))
                {
                    // Waiting here means the migration and scope decisions see the server's value
                    // of the per-user install flag.
                    if (wcaFlagSyncTask != null)
                    {
                        await wcaFlagSyncTask;
                    }
                    var migrationRequired = IsWcaPerUserMigrationRequired();
                    var installScope = GetUpgradeInstallScope();

                    // A required migration forces the install even when install is false.
                    if (shouldInstall || migrationRequired)
                    {
                        UpgradeCheckMessage = string.Format(
                            System.Globalization.CultureInfo.InvariantCulture,
                            "{0:yyyy-MM-dd HH:mm:ss}: Upgrade required, downloading upgrade",
                            DateTime.Now);

                        try
                        {
                            // Downloads the installer through a FileCache rooted at
                            // LocalApplicationData, under the start menu group, with an .exe
                            // extension.
                            var fileCache = new FileCache(Environment.SpecialFolder.LocalApplicationData);
                            var upgradeFilePath = fileCache.SaveLocalFile(
                                upgradeFileUrl,
                                Settings.Default.StartMenuGroup,
                                null,
                                ".exe");

                            UpgradeCheckMessage = string.Format(
                                System.Globalization.CultureInfo.InvariantCulture,
                                "{0:yyyy-MM-dd HH:mm:ss}: Upgrade required, executing upgrade",
                                DateTime.Now);

                            // Saved before the installer starts, so if the next start still runs
                            // this version within a day, CheckIfRecentUpgradeAttemptFailed treats
                            // the upgrade as failed.
                            Settings.Default.UpgradeAttempted = Tuple.Create(this.RunningVersion, DateTime.UtcNow);
                            Settings.Default.Save();

                            // -rp gets the program path and -ra gets the other arguments, each
                            // quoted with inner quotes escaped, and all quotes are then escaped
                            // again: {prog, "run", "X"} gives -ra:"\"run\" \"X\"".
                            var originalArgs = SystemFunctions.Instance.GetCommandLineArgs();
                            // Pass through the same params received by RdsClient
                            string upgradeArgs = "-rp:\"" + originalArgs[0] + "\" -ra:\"" +
                                                 string.Join(" ", originalArgs.Skip(1).Select(a => "\"" + a.Replace("\"", "\\\"") + "\""))
                                                                 .Replace("\"", "\\\"") + "\"";

                            if (Settings.Default.WcaPerUserInstallFeatureEnabled)
                            {
                                upgradeArgs += " -pui:true";
                            }

                            upgradeArgs += $" -scope:{installScope}";

                            // The process exits right after starting the installer.
                            SystemFunctions.Instance.StartProcess(new ProcessStartInfo(upgradeFilePath, upgradeArgs));

                            SystemFunctions.Instance.Exit();
                            return;
                        }
                        catch (Exception upgradeEx)
                        {
                            // If the download fails, UpgradeAttempted has not yet been set, so the
                            // next start checks again instead of skipping.
                            UpgradeCheckMessage = string.Format(
                                System.Globalization.CultureInfo.InvariantCulture,
                                "{0:yyyy-MM-dd HH:mm:ss}: Download/execute required upgrade failed: {1}",
                                DateTime.Now,
                                upgradeEx.GetUserFriendlyErrorMessage());
                            return;
                        }
                    }
                    else 
                    if (Settings.Default.DisableAutoUpgrade)
                    {
                        this.UpgradeCheckMessage = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}: An upgrade is available but automatic upgrades have been disabled. Please contact your administrator to upgrade.";
                    }
                    else if (Settings.Default.IsPerMachineInstall)
                    {
                        this.UpgradeCheckMessage = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}: An upgrade is available but this is a per-machine install and the upgrade cannot be performed automatically. Please contact your administrator to upgrade.";
                    }
                    this.UpgradeAvailableTextBlockVisibility = Visibility.Visible;
                }
                else
                {
                    UpgradeCheckMessage = string.Format(
                        System.Globalization.CultureInfo.InvariantCulture,
                        "{0:yyyy-MM-dd HH:mm:ss}: No upgrade required",
                        DateTime.Now);
                }
            }
            catch (Exception ex)
            {
                // Any failure of the server call ends as a message only, so the stored task
                // completes without an exception.
                UpgradeCheckMessage = string.Format(
                    System.Globalization.CultureInfo.InvariantCulture,
                    "{0:yyyy-MM-dd HH:mm:ss}: Upgrade check failed: {1}",
                    DateTime.Now,
                    ex.GetUserFriendlyErrorMessage());
            }
        }

        private void BeginCheckForPerUserMigration()
        {
            this.perUserMigrationTask = CheckForPerUserMigrationAsync();
        }

        /// <summary>
        /// Runs after any upgrade check and flag sync, so an upgrade that exits the process goes
        /// first. It then needs automatic install to be allowed, the feature flag on, the migrator
        /// reporting a required migration and a cached upgrader; the upgrader is started with
        /// per-user scope and the process exits.
        /// </summary>
        internal async Task CheckForPerUserMigrationAsync()
        {
            try
            {
                if (upgradeCheckTask != null)
                {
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
                    return;

                if (!WcaPerUserMigrator.Instance.IsMigrationRequired())
                    return;

                var upgraderPath = WcaPerUserMigrator.Instance.FindCachedUpgrader(Settings.Default.StartMenuGroup);
                if (upgraderPath == null)
                {
                    ConnectionInfo.Instance.Log("Per-user migration required but no cached upgrader found.");
                    return;
                }

                // The -rp target is the Ccac executable path that the migrator picks, depending on
                // whether only a per-machine install exists.
                var ccacExe =
                    WcaPerUserMigrator.Instance.GetCcacExecutablePath(IsCurrentCcacPerMachineOnly());
                var originalArgs = SystemFunctions.Instance.GetCommandLineArgs();
                var upgradeArgs = "-rp:\"" + ccacExe + "\" -ra:\"" +
                                  string.Join(" ", originalArgs.Skip(1).Select(a => "\"" + a.Replace("\"", "\\\"") + "\""))
                                        .Replace("\"", "\\\"") + "\"";
                upgradeArgs += " -pui:true";
                upgradeArgs += " -scope:PerUser";

                SystemFunctions.Instance.StartProcess(new ProcessStartInfo(upgraderPath, upgradeArgs));
                SystemFunctions.Instance.Exit();
            }
            catch (Exception ex)
            {
                // Any failure, including one from the migrator, is only logged.
                ConnectionInfo.Instance.Log("Per-user migration check failed: " + ex.GetUserFriendlyErrorMessage());
            }
        }

        /// <summary>
        /// True only when a per-machine install exists and a per-user one does not; an error counts
        /// as false.
        /// </summary>
        private static bool IsCurrentCcacPerMachineOnly()
        {
            try
            {
                return WcaPerUserMigrator.Instance.IsPerMachineCcacInstalled() &&
                       !WcaPerUserMigrator.Instance.IsPerUserCcacInstalled();
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Needs an install that is not per-machine, the feature flag on, and either the migrator's
        /// check or a per-machine-only install; any error counts as not required.
        /// </summary>
        private static bool IsWcaPerUserMigrationRequired()
        {
            try
            {
                return !Settings.Default.IsPerMachineInstall &&
                       Settings.Default.WcaPerUserInstallFeatureEnabled &&
                       (IsMigratorMigrationRequired() || IsCurrentCcacPerMachineOnly());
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
        /// PerUser only when the feature flag is on and the install is not per-machine; the flag on
        /// with a per-machine install gives PerMachine.
        /// </summary>
        private static string GetUpgradeInstallScope()
        {
            if (!Settings.Default.WcaPerUserInstallFeatureEnabled ||
                Settings.Default.IsPerMachineInstall)
            {
                return "PerMachine";
            }

            return "PerUser";
        }

        private void ShowUpgradeFailureToast()
        {
            try
            {
                // Runs on the dispatcher thread and does nothing when there is no current
                // Application.
                Application.Current?.Dispatcher.Invoke(() =>
                {
                    // Falls back to the warning icon when the executable has no associated icon.
                    var icon = System.Drawing.Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location) ??
                               System.Drawing.SystemIcons.Warning;
                    var notifyIcon = new System.Windows.Forms.NotifyIcon
                    {
                        Icon = icon,
                        Visible = true
                    };
                    notifyIcon.ShowBalloonTip(
                        5000,
                        "TalmeRo Cloud Client",
                        "The system detected that the last upgrade attempt failed. We have logged this issue. Please contact support if this persists.",
                        System.Windows.Forms.ToolTipIcon.Warning);

                    // The balloon auto-dismisses after the timeout setting, so give it a grace period before disposing.
                    Task.Delay(TimeSpan.FromSeconds(6)).ContinueWith(
                        _ => notifyIcon.Dispose(),
                        TaskScheduler.Default);
                });
            }
            catch
            {
                // Ignore notification failures in non-desktop environments.
            }
        }

        public string UpgradeCheckMessage
        {
            get
            {
                return this.upgradeCheckMessage;
            }

            set
            {
                this.upgradeCheckMessage = value;
                this.OnPropertyChanged("UpgradeCheckMessage");
            }
        }

        public Version RunningVersion
        {
            get
            {
                if (this.runningVersion == null)
                {
                    var versionInfo = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
                    this.runningVersion = Version.Parse(versionInfo.FileVersion);
                }

                return this.runningVersion;
            }
        }
       

        public void BeginUpdateShortcuts(string username, SecureString password)
        {
            // Starts only if no update task exists and the last successful check is more than a
            // day old; LastShortcutCheck holds UTC ticks, so 0 means never checked and passes.
            if (updateShortcutsTask == null && DateTime.UtcNow - new DateTime(Settings.Default.LastShortcutCheck) >
                TimeSpan.FromDays(1))
            {
                updateShortcutsTask = UpdateShortcuts(new object[] { username, password });
            }
        }

        /// <summary>
        /// No one-day limit here; the AccessInfo setter calls this after every sign-in.
        /// </summary>
        private void BeginUpdateShortcuts(TorlaToAccessInfo accessInfo)
        {
            if (updateShortcutsTask == null)
            {
                updateShortcutsTask = UpdateShortcuts(accessInfo);
            }
        }

        /// <summary>
        /// Accepts either a ready access info or a {username, password} pair used to fetch one. For
        /// each application it builds an item view model and calls Update on its desktop and start
        /// menu shortcut commands. Any failure is swallowed and leaves LastShortcutCheck unchanged,
        /// so the next start tries again.
        /// </summary>
        private async Task UpdateShortcuts(object accessInfo)
        {
            try
            {
                if (accessInfo is object[])
                {
                    var args = (object[])accessInfo;
                    accessInfo = await this.AccessProvider.GetInfo((string)args[0],
                                                                ((SecureString)args[1]).ConvertToUnsecureString());
                }
                foreach (var app in ((TorlaToAccessInfo)accessInfo).Applications.Select(
                    (app) => new ApplicationItemViewModel(app, this)))
                {
                    app.CreateDesktopShortcutCommand.Update();
                    app.CreateStartMenuShortcutCommand.Update();
                }

                // Stamped only after every shortcut has been updated.
                Settings.Default.LastShortcutCheck = DateTime.UtcNow.Ticks;
                Settings.Default.Save();
            }
            catch (Exception)
            {
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public bool CheckForIncorrectNTLMSetting()
        {
            var value = RegistryUtils.GetNTLMAuthenticationSetting();
            string[] acceptedValues = new string[] { "3", "4", "5" };

            // A missing registry value gives no warning; any value other than the three accepted
            // strings returns true.
            return value != null ? !acceptedValues.Contains(value) : false;
        }

        public void Dispose()
        {
            // Only completed tasks are disposed, because Task.Dispose throws for a task that has
            // not completed.
            if (upgradeCheckTask?.IsCompleted == true)
                upgradeCheckTask.Dispose();
            if (updateShortcutsTask?.IsCompleted == true)
                updateShortcutsTask.Dispose();
        }
    }
}
