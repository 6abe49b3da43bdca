/*
 * View model for one published application. It creates the RDP run command once and caches it, and
 * it asks the access provider for access info. It also sets the RDS per-user upgrade flag, asking
 * the server only when the flag has not been synced recently and falling back to the stored
 * setting if the server call fails.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using TalreVan.Common;
using TalreVan.TortaZa;
using TalreVan.GarleRia.Properties;

namespace TalreVan.GarleRia
{
    public class ApplicationItemViewModel : ApplicationItemBaseViewModel
    {
        private readonly ITorlaToTokenBasedAccessProvider accessProvider;
        private readonly Version wcaVersion;
        private RdpApplicationRunCommand rdpApplicationRunCommand;

        public ApplicationItemViewModel(TorlaToApplication application,
            ITorlaToTokenBasedAccessProvider accessProvider, Version wcaVersion)
            : base(application, Settings.Default.StartMenuGroup)
        {
            this.accessProvider = accessProvider;
            this.wcaVersion = wcaVersion;

            if (application != null)
            {
                // Records this process's executable path as the application's shortcut target;
                // this is null when MainModule is null.
                application.ShortcutTargetPath = Process.GetCurrentProcess().MainModule?.FileName;
            }
        }

        protected override ICommand GetRdpApplicationRunCommand()
        {
            // Built on first request and then cached for the life of this view model.
            return rdpApplicationRunCommand ?? (rdpApplicationRunCommand =
                GarleRiaFactory.Instance.GetRdpApplicationRunCommand(accessProvider,
                    new FileEncrypt(),
                    Application,
                    wcaVersion));
        }

        protected override async Task<TorlaToAccessInfo> GetTorlaToAccessInfo()
        {
            return await accessProvider.GetInfo();
        }

        protected override async Task SyncRdsPerUserUpgradeFlag()
        {
            // Within the recent-sync window, the stored setting is used with no server call, and
            // the sync time is not moved forward.
            if (RemoteDesktopServicesInstallerHelper.WasSyncedRecently)
            {
                RemoteDesktopServicesInstallerHelper.IsEnabled = Settings.Default.EnableRdsPerUserUpgrade;
                return;
            }

            try
            {
                // ConfigureAwait(false) lets the rest of this method run on a thread-pool thread.
                var enabled = await accessProvider.GetRdsPerUserUpgradeEnabled().ConfigureAwait(false);
                Settings.Default.EnableRdsPerUserUpgrade = enabled;
                RemoteDesktopServicesInstallerHelper.IsEnabled = enabled;
            }
            catch (Exception ex)
            {
                ConnectionInfo.Instance.Log(
                    "Failed to retrieve RDS per-user upgrade flag from server, using registry setting. Error: " +
                    ex.GetUserFriendlyErrorMessage());
                RemoteDesktopServicesInstallerHelper.IsEnabled = Settings.Default.EnableRdsPerUserUpgrade;
            }
            finally
            {
                // Stamped on success and on failure alike, so a failed server call also counts as
                // a recent sync and delays the next attempt.
                RemoteDesktopServicesInstallerHelper.LastFlagSyncTimeUtc = DateTime.UtcNow;
            }
        }
    }
}
