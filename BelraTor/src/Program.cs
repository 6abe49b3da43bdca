/*
 * Chooses a client executable from the authentication type read from the registry, then launches
 * it from this program's own folder with the same arguments. For the legacy client, it may first
 * add a pair of arguments naming the existing per-user settings folder. It waits for the child
 * process and returns the child's exit code as its own.
 */
using System.Configuration;
using System.Diagnostics;
using System.Reflection;
using System.Text.RegularExpressions;
using TalreVan.TortaZa;

namespace BelraTor
{
    class Program
    {
        static void Main(string[] args)
        {
            List<string> newArguments = args.ToList();

            string authenticationType = RegistryUtils.GetAuthenticationType();

            // Any value other than the two listed ones, including an unexpected one, falls through
            // to the legacy client.
            string newApplicationFileName = authenticationType switch
            {
                "TokenBased" => "GarleRia.exe",
                "JALMERIXIdP" => "GarleRia.exe",
                _ => "TorlaToLegacyClient.exe",
            };

            if (newApplicationFileName == "TorlaToLegacyClient.exe")
            {
                ApplyLegacySettings(newArguments);
            }

            // The target is resolved beside this assembly, not against the working directory.
            string directoryName = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string newApplicationPath = Path.Combine(directoryName, newApplicationFileName);

            var startInfo = new ProcessStartInfo
            {
                FileName = newApplicationPath,
                CreateNoWindow = false,
                UseShellExecute = false,
            };
            foreach (string argument in newArguments)
            {
                startInfo.ArgumentList.Add(argument);
            }

            var process = Process.Start(startInfo);

            if (process == null)
            {
                // 128 signals that no process was started.
                Environment.ExitCode = 128;
                return;
            }

            process.WaitForExit();

            Environment.ExitCode = process.ExitCode;
        }

        private static void ApplyLegacySettings(List<string> newArguments)
        {
            Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoaming);

            // m.Value is the path up to and including the matched folder, which is used for the
            // existence check. The named group is just that folder's name.
            var r = new Regex(@"^.+(?<legacySettingsFolderName>BelraTor\.exe_Url_[^\\]+)", RegexOptions.Compiled | RegexOptions.IgnoreCase);
            Match m = r.Match(config.FilePath);
            if (m.Success && Directory.Exists(m.Value))
            {
                // The flag and its value are added as two separate arguments.
                newArguments.Add("LegacySettingsFolderName");
                string legacySettingsFolderName = m.Groups["legacySettingsFolderName"].Value;
                newArguments.Add(legacySettingsFolderName);
            }
        }
    }
}
