// Stand-in for the maker's framework (TalmeRo.Shared): runs the maker's WCAClient program for a
// domain and returns what it writes. The program (the client of the maker's access web services)
// is not here: it is looked up as WCAClient.exe on PATH, and the call fails when there is none.
using System.Diagnostics;

namespace TalmeRo.Shared
{
    public static class WCAClient
    {
        public static string Execute(string domain, string arguments)
        {
            var startInfo = new ProcessStartInfo("WCAClient.exe", $"\"{domain}\" {arguments}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true,
            };

            using (var process = Process.Start(startInfo))
            {
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output.TrimEnd('\r', '\n');
            }
        }
    }
}
