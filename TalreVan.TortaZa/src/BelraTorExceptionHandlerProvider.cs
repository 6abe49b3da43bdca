using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using TalreVan.Common;

namespace TalreVan.TortaZa
{
    public class BelraTorExceptionHandlerProvider : IBelraTorExceptionHandlerProvider
    {
        // ---------------------------------------------------------------------
        /// <summary>
        /// Handle any unhandled exceptions.
        /// </summary>
        public void OnDomainUnhandledException(Object sender, UnhandledExceptionEventArgs e)
        {
            if (e == null)
            {
                throw new ArgumentNullException("e");
            }

            var exception = (Exception)e.ExceptionObject;

            HandleException(exception);
        }

        // ---------------------------------------------------------------------
        /// <summary>
        /// Catch any unhandled TPL exceptions.
        /// </summary>
        public void OnUnobservedTaskException(Object sender, UnobservedTaskExceptionEventArgs e)
        {
            if (e == null)
            {
                throw new ArgumentNullException("e");
            }

            var exception = e.Exception;
            if (exception == null)
            {
                return;
            }

            // Run exception handling on the UI thread.
            Application.Current.Dispatcher.BeginInvoke(new Action<Exception>(HandleException), exception);

            // Prevent the task scheduler from rethrowing on the finalizer thread.
            e.SetObserved();
        }

        /// <summary>
        /// Catch any unhandled WPF dispatcher exceptions.
        /// </summary>
        public void OnDispatcherUnhandledException(
            Object sender,
            DispatcherUnhandledExceptionEventArgs e
        )
        {
            if (e == null)
            {
                throw new ArgumentNullException("e");
            }

            var exception = e.Exception;
            if (exception == null)
            {
                return;
            }

            HandleException(exception);

            // Prevent the framework from crashing.
            e.Handled = true;
        }

        // ---------------------------------------------------------------------
        private void HandleException(Exception ex)
        {
            // Unhook event handlers so we don't end up in an error loop (as
            // the WPF message box, and logging libs swallow a lot of exceptions).
            UnhookExceptionHandlers();

            var tempFile = Path.GetTempFileName();
            File.AppendAllText(tempFile, ex.ToString() + Environment.NewLine);

            var msg = string.Empty;
            var headline = ex.Message;

            var configCorruption = false;

            while (ex != null)
            {
                // Check for bad config first so we can even try and recover.
                try
                {
                    configCorruption |= HandleConfigError(ex, tempFile);
                }
                catch (Exception handlingException)
                {
                    // Logging failures shouldn't cause the app to crash. If we can't handle the error nicely,
                    // simply catch this error and we'll fall back to crash/exit
                    msg +=
                        "Error during config error handling"
                        + Environment.NewLine
                        + Environment.NewLine
                        + handlingException.ToString()
                        + Environment.NewLine
                        + Environment.NewLine;
                }

                msg += ex.ToString() + Environment.NewLine + Environment.NewLine;
                headline = ex.Message;
                ex = ex.InnerException;
            }

            if (configCorruption)
            {
                // This message is not friendly, but it indicates that we probably won't be able to start up the app
                // until the user restarts it, due to the config file being missing...
                MessageBox.Show(
                    "A configuration file corruption has been detected and the file has been removed. "
                    + "Please close and re-open the application. Exception details logged to "
                    + tempFile,
                    "TalmeRo Cloud Client Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
            }
            else
            {
                try
                {
                    const int eventLogCrash = 1026;

                    // First log it in the event log.                
                    EventLog.WriteEntry(
                        ".NET Runtime",
                        "An unhandled exception occurred in TalmeRo Cloud Client:\r\n"
                        + (msg ?? "[Exception details missing]"),
                        EventLogEntryType.Error,
                        eventLogCrash
                    );

                    MessageBox.Show(
                        "An unhandled exception occurred:\r\n\r\n"
                        + (headline ?? "[Exception message missing]")
                        + "\r\n\r\nFull exception details have been logged to the Windows Event log with source .NET Framework. The application will now exit.",
                        "TalmeRo Cloud Client Error",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error
                    );
                }
                catch
                {
                    // If the event log is broken we can't do anything but print the exception
                    MessageBox.Show(
                        "An unhandled exception occurred:\r\n\r\n"
                        + (msg ?? "[Exception details missing]"),
                        "TalmeRo Cloud Client Error",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error
                    );
                }
            }

            Environment.Exit(-1);
        }

        private static bool HandleConfigError(Exception ex, string tempFile)
        {
            // Handle config file errors gracefully - if the config is bad, let's move it aside.
            // Note that this exception is handled inside the exception handler, so if there's some case
            // where this could be triggered more than once, we'd break...
            if (ex is ConfigurationException configException)
            {
                if (configException.Filename != null)
                {
                    var bad = configException.Filename + ".BAD";

                    File.AppendAllText(
                        tempFile,
                        "Moving "
                            + configException.Filename
                            + " to "
                            + bad
                            + Environment.NewLine
                    );

                    if (File.Exists(bad))
                    {
                        File.Delete(bad);
                    }

                    File.Move(configException.Filename, configException.Filename + ".BAD");
                }

                return true;
            }

            return false;
        }

        private void UnhookExceptionHandlers()
        {
            // Unhook event handlers so we don't end up in an error loop
            try
            {
                Application.Current.DispatcherUnhandledException -= OnDispatcherUnhandledException;
                AppDomain.CurrentDomain.UnhandledException -= OnDomainUnhandledException;
                TaskScheduler.UnobservedTaskException -= OnUnobservedTaskException;
            }
            catch
            {
                // Do nothing, we are already in the exception handler
            }
        }
    }
}
