/*
 * Runs the three launcher steps for a client delivered as an MSIX package, using setup information
 * fetched earlier. The steps depend on order: CheckUpdateRequired records whether the package is
 * missing, InstallClientApp installs only when that flag is set, and LaunchClientApp opens the
 * launch URI through the shell. Failures come back as unsuccessful TaskResults rather than
 * exceptions.
 */
using TalmeRoNext.Infrastructure.Installations;
using NLog;
using System;
using System.Threading.Tasks;

namespace TalreVan.WinzorClientStartup
{
    public class MsixInstallationLauncher : AbstractWinzorClientLauncher
    {
        private readonly WinzorClientSetupInformation clientInfo;
        private readonly IMsixInstallManager msixInstallManager;
        /// <summary>
        /// Stays false until CheckUpdateRequired finds the package missing. If InstallClientApp
        /// runs before that check, nothing is installed.
        /// </summary>
        private bool isInstallRequired;
        protected override Logger Logger => LogManager.GetCurrentClassLogger();

        internal bool IsInstallRequired => isInstallRequired;

        public MsixInstallationLauncher(WinzorClientSetupInformation setupInformation, Action<string>? progressReporter = null, IMsixInstallManager msixInstallManager = null, Launch.IProcessStarter processStarter = null) : base(progressReporter, processStarter)
        {
            this.clientInfo = setupInformation;
            // Without an injected manager, a real MsixInstallManager is created with the same
            // progress callback.
            this.msixInstallManager = msixInstallManager ?? new MsixInstallManager(progressReporter);
        }

        public void ReportProgress(string message)
        {
            base.ReportProgress(message);
            Logger.Info(message);
        }

        public override async Task<TaskResult> CheckUpdateRequired()
        {
            Logger.Info($"check if the package is installed");
            try
            {
                Logger.Info("check installation ...");
                var checkPackageResult = await msixInstallManager.QueryPackage(clientInfo.MsixPackageName);
                // An install is needed exactly when no Main package with the configured name
                // exists.
                isInstallRequired = !checkPackageResult;
                return true;
            }
            catch (Exception ex)
            {
                var error = $"Failed to check installation";
                Logger.Error($"{error}: {ex}");
                return TaskResult.ToTaskResult(error);
            }
        }

        public override async Task<TaskResult> InstallClientApp()
        {
            Logger.Info($"InstallClientApp ...");
            if (!isInstallRequired)
            {
                return true;
            }

            try
            {
                Logger.Info("Installing ...");
                await msixInstallManager.InstallMsix(new Uri(clientInfo.MsixAppInstallerUrl));
                return true;
            }
            catch (Exception ex)
            {
                var errorMessage = $"Failed to install MSIX package";
                // The HResult prints as eight uppercase hex digits, e.g. -1 becomes 0xFFFFFFFF.
                // The installer URL goes into the details shown by the error dialog.
                var errorDetails = $"URL: '{clientInfo.MsixAppInstallerUrl}'\nHRESULT: 0x{ex.HResult:X8}\nTechnical details: {ex.Message}";
                Logger.Warn($"MSIX install failed, appinstaller: {clientInfo.MsixAppInstallerUrl}, {ex}");
                return TaskResult.ToTaskResult(errorMessage, errorDetails);
            }
        }

        public override async Task<TaskResult> LaunchClientApp()
        {
            Logger.Info($"LaunchClientApp ...");
            if (!Uri.TryCreate(clientInfo.ClientAppLaunchUri, UriKind.Absolute, out var launchUri) || launchUri.IsFile)
            {
                var error = "Invalid client app launch URI";
                Logger.Error($"{error}: {clientInfo.ClientAppLaunchUri}");
                return TaskResult.ToTaskResult(error);
            }

            return await LaunchByShellCommand(clientInfo.ClientAppLaunchUri);
        }
    }

}
