/*
 * Wraps the real launcher for the task list. CheckUpdateRequired fetches setup information from
 * the configured client-info URL, builds an MsixInstallationLauncher from it, stores it in
 * Launcher, and forwards the check to it. InstallClientApp and LaunchClientApp forward to that
 * stored launcher and return a failure result while it is unset, so CheckUpdateRequired has to
 * succeed first. Errors during retrieval and construction are turned into failure results rather
 * than exceptions.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using TalreVan.WinzorClientStartup.Launch;
using NLog;
using TalmeRoNext.Infrastructure.Installations;

namespace TalreVan.WinzorClientStartup
{
    public class WinzorLauncherAdapter : AbstractWinzorClientLauncher
    {
        private readonly CommandLineOptions option;
        private readonly ISetupInformationRetriever setupInformationRetriever;
        private WinzorClientSetupInformation setupInformation;

        protected override NLog.Logger Logger => LogManager.GetCurrentClassLogger();
        
        internal IWinzorClientLauncher Launcher { get; set; }

        /// <summary>
        /// Declared with new, so it hides rather than overrides the base method. Only calls made
        /// through a WinzorLauncherAdapter reference also write the message to the Info log.
        /// </summary>
        public new void ReportProgress(string message)
        {
            base.ReportProgress(message);
            this.Logger.Info(message);
        }

        public WinzorLauncherAdapter(
            CommandLineOptions option, 
            ISetupInformationRetriever setupInformationRetriever, 
            Action<string> progressReporter = null) : 
            base(progressReporter)
        {
            this.option = option;
            this.setupInformationRetriever = setupInformationRetriever;
        }

        public async override Task<TaskResult> CheckUpdateRequired()
        {
            try
            {
                Logger.Info("retrieve information ...");
                setupInformation = await setupInformationRetriever.GetWinzorClientSetupInformationAsync(option.WinzorClientInfoUrl);
                if (setupInformation is null)                    
                {
                    Logger.Warn($"Failed to get setup info from " + option.WinzorClientInfoUrl);
                    return TaskResult.ToTaskResult("Failed to get information from remote");
                }
                this.Launcher = new MsixInstallationLauncher(setupInformation, this.ProgressReporter);
            }
            catch (RetrieveSetupInfoException ex)
            {
                // Retrieval exceptions get this message. Any other exception from retrieval or
                // from launcher construction maps to the generic message below.
                const string error = "Failed to retrieve information from remote";
                Logger.Warn($"{error}, {ex}");
                return TaskResult.ToTaskResult(error);
            }
            catch (Exception ex)
            {
                var error = $"Failed to create client launcher";
                Logger.Error($"{error}, {ex}");
                return TaskResult.ToTaskResult(error);
            }


            // This call is outside the try, so an exception from the inner launcher's check
            // reaches the caller instead of becoming a failure result.
            return await this.Launcher.CheckUpdateRequired();
        }

        public async override Task<TaskResult> InstallClientApp()
        {
            if (this.Launcher is null)
            {
                return TaskResult.ToTaskResult("Failed to get right type of Launcher");
            }

            return await this.Launcher.InstallClientApp();
        }

        public async override Task<TaskResult> LaunchClientApp()
        {
            if (this.Launcher is null)
            {
                return TaskResult.ToTaskResult("Failed to get right type of Launcher");
            }

            return await this.Launcher.LaunchClientApp();
        }
    }
}
