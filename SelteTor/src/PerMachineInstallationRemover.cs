/*
 * Uninstalls a Windows Installer product, given its product code, by running msiexec with /x in
 * quiet mode as a hidden process and waiting up to 60 seconds. The state argument must be a
 * string, and a code containing a double quote is refused before any process starts. The result is
 * Error on a timeout, a null process or a nonzero exit code, and Success only on exit code 0.
 */
using System;
using System.Diagnostics;
using TalmeRo.ApplicationManager.Common;

namespace SelteTor
{
    public class PerMachineInstallationRemover : IAppManagerInvocable
    {
        public AppManagerResult Invoke(bool waitForMutex, object state)
        {
            if (state.GetType() != typeof(string))
            {
                throw new ArgumentException("Invalid state object type. Expected a string representing the product code.");
            }

            var productCode = (string)state;

            // A double quote would end the quoted argument early, and msiexec would read the rest
            // of the string as extra switches.
            if (productCode.IndexOf('"') >= 0)
            {
                return new AppManagerResult(
                    AppManagerResultStatus.Error,
                    "Invalid product code."
                );
            }

            var processStartInfo = new ProcessStartInfo
            {
                FileName = "msiexec.exe",
                Arguments = $"/x \"{productCode}\" /quiet",
                UseShellExecute = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };

            using (var process = Process.Start(processStartInfo))
            {
                // WaitForExit takes milliseconds, so 60000 is the 60 seconds in the message. On
                // timeout the method returns at once and does not stop msiexec.
                if (process != null && !process.WaitForExit(60000))
                {
                    return new AppManagerResult(
                        AppManagerResultStatus.Error,
                        "Uninstallation did not finish within 60 seconds."
                    );
                }

                // When Process.Start returned null, this branch also runs, and the message then
                // ends with an empty exit code.
                if (process == null || process.ExitCode != 0)
                {
                    return new AppManagerResult(
                        AppManagerResultStatus.Error,
                        $"Uninstallation failed with exit code {process?.ExitCode}"
                    );
                }
                else
                {
                    return new AppManagerResult(
                        AppManagerResultStatus.Success,
                        "Uninstallation completed successfully."
                    );
                }
            }
        }
    }
}
