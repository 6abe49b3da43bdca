// Stand-in for the maker's framework (TalmeRo.Shared): runs the installed desktop client's launcher
// (BelraTor.exe, per user under local application data, else per machine, where 001
// WcaPerUserMigrator looks for it) with the arguments, which the client answers on its command line
// (001 CommandLineExecution, e.g. "GetClientIp <timestamp> <token>"), and returns what it writes.
// The client is a Windows program and is not installed here, so the call fails. The client serves
// the domain it is set up for; the domain is not passed on.
using System;
using System.Diagnostics;
using System.IO;

namespace TalmeRo.Shared
{
    public static class WCAClient
    {
        public static string Execute(string domain, string arguments)
        {
            var startInfo = new ProcessStartInfo(GetClientPath(Environment.SpecialFolder.LocalApplicationData), arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true,
            };
            if (!File.Exists(startInfo.FileName))
                startInfo.FileName = GetClientPath(Environment.SpecialFolder.ProgramFilesX86);

            using (var process = Process.Start(startInfo))
            {
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output.TrimEnd('\r', '\n');
            }
        }

        static string GetClientPath(Environment.SpecialFolder baseFolder)
        {
            return Path.Combine(Environment.GetFolderPath(baseFolder), "LanleTix Global", "TalmeRo Cloud Accessor Client", "BelraTor.exe");
        }
    }
}
