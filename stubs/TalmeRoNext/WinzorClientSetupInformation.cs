// Stand-in for the maker's framework (TalmeRoNext.Infrastructure.Installations): the client set-up information
// that the session broker answers at /_sessionbroker/ClientInfo as JSON, e.g.
// {"MsixPackageName":"...","MsixAppInstallerUrl":"https://.../client.appinstaller","ClientAppLaunchUri":"scheme:..."}
namespace TalmeRoNext.Infrastructure.Installations
{
    public class WinzorClientSetupInformation
    {
        /// <summary>Name of the MSIX package (its identity name) to look for among the user's packages.</summary>
        public string MsixPackageName { get; set; }

        /// <summary>URL of the .appinstaller file that installs the package.</summary>
        public string MsixAppInstallerUrl { get; set; }

        /// <summary>URI that starts the installed client through the shell.</summary>
        public string ClientAppLaunchUri { get; set; }
    }
}
