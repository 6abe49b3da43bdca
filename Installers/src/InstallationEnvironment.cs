/*
 * Makes sure the Installer folder under the expanded Windows directory exists, creating it only
 * when it is absent.
 */
using System.IO;

namespace Installers
{
    public class InstallationEnvironment
    {
        public static void EnsureWindowsInstallerTempDirectoryExists()
        {
            string tempDir = Path.Combine(System.Environment.ExpandEnvironmentVariables("%WINDIR%"), "Installer");
            if (!Directory.Exists(tempDir))
            {
                Directory.CreateDirectory(tempDir);
            }
        }
    }
}
