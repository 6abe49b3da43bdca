/*
 * Launches a startup executable that sits next to this assembly and passes it the application's id
 * and two URLs as quoted command-line options. The constructor rejects an application whose id is
 * null or empty. Execute builds the argument string through QuoteArgument, logs it, starts the
 * process through the shared SystemFunctions instance and waits up to five seconds; on failure it
 * logs the exception and rethrows it. The command can always execute and never raises
 * CanExecuteChanged.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Windows.Input;
using TalreVan.Common;

namespace TalreVan.TortaZa
{
    public class WinzorClientRunCommand : ICommand
    {
        /// <summary>
        /// Set once by the constructor, which has already checked that its ApplicationId is not
        /// null or empty.
        /// </summary>
        private readonly TorlaToApplication application;

        //-------------------------------------------------------------------
        public WinzorClientRunCommand(TorlaToApplication application)
        {
            if (string.IsNullOrEmpty(application?.ApplicationId))
            {
                throw new ArgumentNullException("application.ApplicationID is empty.");
            }

            this.application = application;
        }

        //-------------------------------------------------------------------
        public void Execute(object parameter)
        {
            try
            {
                // The working directory is this assembly's folder, so the bare executable name is
                // found there.
                var directory = Path.GetDirectoryName(typeof(WinzorClientRunCommand).Assembly.Location);
                var startInfo = new ProcessStartInfo
                {
                    WorkingDirectory = directory,
                    FileName = "WinzorClientStartup.exe",
                    Arguments = string.Join(" ",
                        [
                            "--ApplicationId" , QuoteArgument(application.ApplicationId),
                            "--WinzorClientInfoUrl", QuoteArgument(application.WinzorClientInfoUrl),
                            "--WinzorClientLaunchUrl", QuoteArgument(application.WinzorClientLaunchUrl),
                        ]
                    )
                };
                ConnectionInfo.Instance.Log($"Starting {"WinzorClientStartup.exe"} ... " +
                    $"With Arguments {startInfo.Arguments} ...");
                // The result of the wait below is ignored, so a startup process still running
                // after 5 seconds is left running and Execute returns normally.
                var process = SystemFunctions.Instance.StartProcess(startInfo);
                // Wait up to 5 seconds for the process.
                process.WaitForExit(5000);
            }
            catch (Exception e)
            {
                ConnectionInfo.Instance.Log("Error starting WinzorClientStartup.exe:\r\n" + e.ToString());

                // Rethrowing through ExceptionDispatchInfo keeps the original stack trace after
                // logging, so callers see the exception as it was raised inside the try.
                ExceptionDispatchInfo.Capture(e).Throw();
            }
        }

        //-------------------------------------------------------------------
        private static string QuoteArgument(string value)
        {
            // Embedded double quotes are removed, not escaped, and a null value becomes an empty
            // quoted argument.
            var argument = (value ?? string.Empty).Replace("\"", string.Empty);
            // Counts the trailing backslashes, for example 1 for C:\dir\.
            var trailingBackslashes = argument.Length - argument.TrimEnd('\\').Length;
            // Doubling the trailing backslashes stops the closing quote from being escaped:
            // C:\dir\ is written as "C:\dir\\", which the command-line parser reads as C:\dir\
            // followed by the end of the argument.
            return "\"" + argument + new string('\\', trailingBackslashes) + "\"";
        }

        //-------------------------------------------------------------------
        public bool CanExecute(object parameter)
        {
            return true;
        }

        //-------------------------------------------------------------------
        public event EventHandler CanExecuteChanged
        {
            // The accessors are empty because CanExecute never changes, so no subscribers are
            // stored.
            add { }
            remove { }
        }
    }
}
