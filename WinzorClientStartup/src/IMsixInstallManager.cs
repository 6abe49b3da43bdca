/*
 * Declares asynchronous install from a URI, uninstall by package name, and a yes/no package query.
 */
using System;
using System.Threading.Tasks;

namespace TalreVan.WinzorClientStartup
{
    public interface IMsixInstallManager
    {
        Task InstallMsix(Uri installerUri);

        Task UninstallMsix(string packageName);

        Task<bool> QueryPackage(string packageName);
    }
}
