/*
 * Wraps the Windows PackageManager to install, remove and look up MSIX packages for the current
 * user. Installs go through an App Installer file URI, and deployment percentages are forwarded to
 * the optional progress callback and the log. Installs and removals both finish in
 * WaitForDeployment, which turns a non-empty ErrorText into an InvalidOperationException.
 */
using NLog;
using System;
using System.Linq;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using Windows.Foundation;
using Windows.Management.Deployment;

namespace TalreVan.WinzorClientStartup
{
    /// <summary>
    /// Notes: the exception error code can be found here:http://msdn.microsoft.com/en-us/library/windows/apps/hh446766.aspx#extended_error_codes ,http://msdn.microsoft.com/en-us/library/windows/apps/hh849337.aspx
    /// </summary>
    public class MsixInstallManager : IMsixInstallManager, IProgressReporter
    {
        /// <summary>
        /// Package name that UninstallMsix and QueryPackage use when the caller passes none.
        /// </summary>
        private const string DefaultPackageName = "TalmeRo-Client";
        private readonly Logger logger = LogManager.GetCurrentClassLogger();
        private readonly PackageManager packageManager = new PackageManager();
        private readonly Action<string?>? progressReporter;

        public MsixInstallManager(Action<string>? progressReporter = null)
        {
            this.progressReporter = progressReporter;
        }

        public void ReportProgress(string message)
        {
            progressReporter?.Invoke(message);
            logger.Info(message);
        }

        public async Task InstallMsix(Uri installerUri)
        {
            logger.Info("Installing package from " + installerUri + "...");
            // ForceTargetAppShutdown lets the deployment shut down a running instance of the app
            // it updates. The progress handler is attached after the operation has been started.
            var deploymentOperation = packageManager.AddPackageByAppInstallerFileAsync(installerUri, AddPackageByAppInstallerOptions.ForceTargetAppShutdown, null);
            deploymentOperation.Progress = (IAsyncOperationWithProgress<DeploymentResult, DeploymentProgress> asyncInfo, DeploymentProgress progress) =>
            {
                // Reports only the percentage, e.g. "40%".
                ReportProgress(progress.percentage + "%");
            };

            await WaitForDeployment(deploymentOperation);
            logger.Info("Package installed successfully.");
        }

        public async Task UninstallMsix(string packageName = DefaultPackageName)
        {
            logger.Info("Uninstalling package " + packageName + "...");
            // An empty user security identifier means the current user. Only the first package
            // whose name matches is removed. If no package matches, the method just logs and
            // returns.
            var packages = packageManager.FindPackagesForUser(string.Empty);
            foreach (var package in packages)
            {
                if (package.Id.Name == packageName)
                {
                    var deploymentOperation = packageManager.RemovePackageAsync(package.Id.FullName);
                    await WaitForDeployment(deploymentOperation);
                    logger.Info("Package uninstalled successfully.");
                    return;
                }
            }
            logger.Info("Package " + packageName + " not found.");
        }

        public Task<bool> QueryPackage(string packageName = DefaultPackageName)
        {
            // Only Main packages count, so other package types with the same name are ignored. The
            // lookup runs synchronously, and its result is wrapped in a completed task.
            Package package = packageManager.FindPackagesForUserWithPackageTypes(string.Empty, PackageTypes.Main)
                .FirstOrDefault(pkg => pkg.Id.Name == packageName);
            return Task.FromResult(package != null);
        }

        private static async Task WaitForDeployment(IAsyncOperationWithProgress<DeploymentResult, DeploymentProgress> deploymentOperation)
        {
            var result = await deploymentOperation;
            // A finished operation can still report failure through ErrorText; the extended error
            // code is appended to the exception message.
            if (!string.IsNullOrEmpty(result.ErrorText))
            {
                throw new InvalidOperationException($"{result.ErrorText}, {result.ExtendedErrorCode}");
            }
        }
    }
}
