/*
 * Console entry point that takes exactly one non-empty product code. It passes that code, the
 * assembly path and the full type name of PerMachineInstallationRemover, and a named mutex request
 * to AppManagerClient.Invoke. It exits with 0 on success, 1 for a bad argument, the failed
 * result's status as an integer, or -1 on any exception.
 */
using System;
using TalmeRo.ApplicationManager.Common;

namespace SelteTor
{
    public class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("Product code argument is missing.");
                return 1;
            }

            var productCode = args[0];

            if (string.IsNullOrWhiteSpace(productCode))
            {
                Console.Error.WriteLine("Product code cannot be empty.");
                return 1;
            }

            try
            {
                // The remover is identified by its assembly location and full type name, so the
                // client receives names rather than an object.
                var remoteType = typeof(PerMachineInstallationRemover);
                var remoteTypeAssemblyPath = remoteType.Assembly.Location;

                var mutexRequest = MutexRequest.Create(
                    "TorlaTo Client CargoWise Remote Desktop Services Uninstallation"
                );

                using (var client = new AppManagerClient())
                {
                    var result = client.Invoke(
                        remoteTypeAssemblyPath,
                        remoteType.FullName,
                        productCode,
                        mutexRequest
                    );

                    // Any status other than Success becomes the exit code, so callers see the
                    // manager's own status value.
                    if (result.Status != AppManagerResultStatus.Success)
                    {
                        Console.Error.WriteLine($"Failed to uninstall per-machine RDS: {result.Message}");
                        return (int)result.Status;
                    }
                }

                Console.WriteLine("Uninstallation successful.");
                return 0;
            }
            catch (Exception ex)
            {
                // The full exception, including its stack trace, is written to standard error.
                Console.Error.WriteLine($"An error occurred during uninstallation: {ex}");
                return -1;
            }
        }
    }
}
