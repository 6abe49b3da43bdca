/*
 * Stands in for a real launcher when DebugSimulateProgress is set. It produces progress messages
 * and delays without installing or starting anything, and every step succeeds.
 */
using NLog;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace TalreVan.WinzorClientStartup
{
    public class PlaceHolderLauncherForDeveloperTest : AbstractWinzorClientLauncher
    {
        protected override Logger Logger => LogManager.GetCurrentClassLogger();

        public PlaceHolderLauncherForDeveloperTest(Action<string> progressReporter) : base(progressReporter, null)
        {
        }

        public override Task<TaskResult> CheckUpdateRequired()
        {
            ReportProgress("...");
            // Thread.Sleep blocks the calling thread for three seconds in total before a completed
            // task is returned. The other steps wait with Task.Delay instead.
            Thread.Sleep(2000);
            ReportProgress("......");
            Thread.Sleep(1000);
            return Task.FromResult<TaskResult>(new TaskResult(true));
        }

        public override async Task<TaskResult> InstallClientApp()
        {
            ReportProgress("33%");
            await Task.Delay(1000);
            ReportProgress("66%");
            await Task.Delay(1000);
            return true;
        }

        public override async Task<TaskResult> LaunchClientApp()
        {
            await Task.Delay(1000);
            return true;
        }
    }
}
