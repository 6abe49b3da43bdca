/*
 * Gives the base item view model what it needs to run one application: an RDP run command built
 * from a user's credentials, access info fetched with those credentials, and a sync of a per-user
 * upgrade flag. The short constructor takes the provider, credentials and running version from a
 * MainWindowViewModel. The long one takes them directly; MainWindowViewModel.Initialize uses it
 * with the saved settings when launching from a shortcut.
 */
using System;
using System.Diagnostics;
using System.Security;
using System.Threading.Tasks;
using System.Windows.Input;
using TalreVan.Common;
using TalreVan.TortaZa;
using TalreVan.BelraTorLegacy.Properties;

namespace TalreVan.BelraTorLegacy
{
    public class ApplicationItemViewModel : ApplicationItemBaseViewModel
    {
        private readonly ITorlaToAccessProvider accessProvider;
        private readonly string userName;
        private readonly SecureString password;
        private readonly Version wcaVersion;
        private RDPApplicationRunCommand rdpApplicationRunCommand;

        public ApplicationItemViewModel(TorlaToApplication application, MainWindowViewModel mainWindowViewModel)
            : this(application, mainWindowViewModel.AccessProvider, mainWindowViewModel.LoggedInUserName,
                mainWindowViewModel.LoggedInPassword, Settings.Default.StartMenuGroup, mainWindowViewModel.RunningVersion)
        {
        }

        public ApplicationItemViewModel(TorlaToApplication application, ITorlaToAccessProvider accessProvider,
            string userName, SecureString password, string startMenuGroup, Version wcaVersion)
            : base(application, startMenuGroup)
        {
            this.accessProvider = accessProvider;
            this.userName = userName;
            this.password = password;
            this.wcaVersion = wcaVersion;

            // Shortcuts made for this application point at the current process's executable; if
            // MainModule is null, the path is null.
            if (application != null)
            {
                application.ShortcutTargetPath = Process.GetCurrentProcess().MainModule?.FileName;
            }
        }

        protected override ICommand GetRdpApplicationRunCommand()
        {
            // Created on first request and reused, so the item keeps one command bound to the
            // credentials it was constructed with.
            return rdpApplicationRunCommand ?? (rdpApplicationRunCommand =
                new RDPApplicationRunCommand(accessProvider, Application, userName, password, wcaVersion));
        }

        protected override async Task<TorlaToAccessInfo> GetTorlaToAccessInfo()
        {
            // The password becomes a plain string only for this call.
            return await accessProvider.GetInfo(userName, password.ConvertToUnsecureString());
        }

        protected override async Task SyncRdsPerUserUpgradeFlag()
        {
            // Skips the server call while the helper reports a recent sync.
            if (RemoteDesktopServicesInstallerHelper.WasSyncedRecently)
            {
                return;
            }

            try
            {
                // Because of ConfigureAwait(false), the flag may be written on whichever thread
                // the request completes on.
                RemoteDesktopServicesInstallerHelper.IsEnabled =
                    await accessProvider.GetRdsPerUserUpgradeEnabled(userName).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // On failure the current IsEnabled value stays as it is and the error is only
                // logged.
                ConnectionInfo.Instance.Log(
                    "Failed to retrieve RDS per-user upgrade flag from server, keeping the current setting. Error: " +
                    ex.GetUserFriendlyErrorMessage());
            }
            finally
            {
                // Recorded in finally, so a failed request also counts as a sync and is not
                // repeated while WasSyncedRecently holds.
                RemoteDesktopServicesInstallerHelper.LastFlagSyncTimeUtc = DateTime.UtcNow;
            }
        }
    }
}
