/*
 * Wraps process start, exit and message-box calls behind a replaceable singleton, and uses them to
 * restart the app. RestartApplication reads the command line with a .dll entry mapped to its .exe.
 * It turns that command line into a PowerShell script that waits for this process to end, pauses,
 * then relaunches. It starts the script in a hidden window and exits at once.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;

namespace TalreVan.TortaZa
{
    public class SystemFunctions
    {
        private static SystemFunctions instance;

        /// <summary>
        /// Creates the default instance on first read; the setter lets a subclass that overrides
        /// the virtual members replace it for every caller.
        /// </summary>
        public static SystemFunctions Instance
        {
            get => instance ?? (instance = new SystemFunctions());
            set => instance = value;
        }           

        public virtual void Exit()
        {
            System.Environment.Exit(0);
        }

        public virtual string[] GetCommandLineArgs()
        {
            string[] args = Environment.GetCommandLineArgs();
            if (args.Length > 0)
            {
                // Under the .NET host the first entry can name the managed .dll, and mapping it to
                // the .exe keeps the relaunch target runnable.
                args[0] = ConvertFileFromDllToExe(args[0]);
            }
            return args;
        }

        public static string ConvertFileFromDllToExe(string filePath)
        {
            // The check ignores case, so App.DLL becomes App.exe; any other extension, or none, is
            // returned unchanged.
            if (!Path.GetExtension(filePath).Equals(".dll", StringComparison.OrdinalIgnoreCase))
            {
                return filePath;
            }
            return Path.ChangeExtension(filePath, "exe");
        }

        public virtual Process StartProcess(string fileName)
        {
            return Process.Start(new ProcessStartInfo(fileName) { UseShellExecute = true });
        }

        public virtual Process StartProcess(ProcessStartInfo startInfo)
        {
            return Process.Start(startInfo);
        }

        public virtual void ShowMessageBox(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon)
        {
            MessageBox.Show(messageBoxText, caption, button, icon);
        }

        public virtual void RestartApplication()
        {
            var args = GetCommandLineArgs();

            var psi = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                UseShellExecute = false,
                CreateNoWindow = true
            };

            psi.ArgumentList.Add("-NonInteractive");
            psi.ArgumentList.Add("-WindowStyle");
            psi.ArgumentList.Add("Hidden");
            psi.ArgumentList.Add("-Command");
            psi.ArgumentList.Add(BuildRestartScript(args, Environment.ProcessId));

            StartProcess(psi);
            // Exit has to follow the launch, because the script's Wait-Process blocks on this
            // process ID until it is gone.
            Exit();
        }

        // PowerShell single-quoted string escaping: embedded single quotes are doubled ('').
        private static string BuildRestartScript(string[] args, int pid)
        {
            var script = new StringBuilder();
            script.Append("Wait-Process -Id ");
            script.Append(pid);
            script.Append(" -ErrorAction SilentlyContinue; Start-Sleep -Seconds 5; Start-Process -FilePath ");
            // For args {a.exe, -x, it's} and pid 42 this yields: Wait-Process -Id 42 -ErrorAction
            // SilentlyContinue; Start-Sleep -Seconds 5; Start-Process -FilePath 'a.exe'
            // -ArgumentList '-x','it''s'.
            script.Append(ToPowerShellString(args[0]));
            if (args.Length > 1)
            {
                script.Append(" -ArgumentList ");
                for (var i = 1; i < args.Length; i++)
                {
                    if (i > 1)
                    {
                        script.Append(',');
                    }
                    script.Append(ToPowerShellString(ToCommandLineArgument(args[i])));
                }
            }
            return script.ToString();
        }

        private static string ToPowerShellString(string value)
        {
            return "'" + value.Replace("'", "''") + "'";
        }

        // Start-Process joins -ArgumentList items with plain spaces, so each item is first put in the
        // standard Windows command-line form: quoted when empty or holding a space, tab or quote, with
        // an embedded quote escaped and the backslashes before a quote (or the closing one) doubled.
        private static string ToCommandLineArgument(string value)
        {
            return value.Length > 0 && value.IndexOfAny(new[] { ' ', '\t', '"' }) < 0
                ? value
                : "\"" + Regex.Replace(Regex.Replace(value, @"(\\*)""", @"$1$1\"""), @"(\\+)$", "$1$1") + "\"";
        }
    }
}
