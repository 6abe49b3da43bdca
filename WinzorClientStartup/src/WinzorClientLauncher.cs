/*
 * Holds the shared launcher machinery. A base class forwards progress to a callback and the log
 * and starts processes through the shell. A retriever downloads the client setup information as
 * JSON with bounded retries, and TaskResult is what every launcher step returns. A message box
 * helper marshals dialogs onto the UI thread. Launcher steps return TaskResult instead of
 * throwing, while the retriever signals failure with RetrieveSetupInfoException.
 */
using TalmeRoNext.Infrastructure.Installations;
using Newtonsoft.Json;
using NLog;
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace TalreVan.WinzorClientStartup
{
    public abstract class AbstractWinzorClientLauncher : IWinzorClientLauncher, IProgressReporter
    {
        /// <summary>
        /// May be null, in which case ReportProgress only logs.
        /// </summary>
        internal readonly Action<string?> ProgressReporter;
        internal readonly Launch.IProcessStarter ProcessStarter;

        public abstract Task<TaskResult> CheckUpdateRequired();
        public abstract Task<TaskResult> InstallClientApp();
        public abstract Task<TaskResult> LaunchClientApp();
        protected virtual Logger Logger => LogManager.GetCurrentClassLogger();

        protected AbstractWinzorClientLauncher(Action<string?> progressReporter, Launch.IProcessStarter processStarter = null!)
        {
            ProgressReporter = progressReporter;
            // A null starter falls back to the default ProcessStarter, so subclasses may pass
            // null.
            ProcessStarter = processStarter ?? new Launch.ProcessStarter();
        }

        public void ReportProgress(string? message)
        {
            ProgressReporter?.Invoke(message);
            Logger.Info(message);
        }

        public async Task<TaskResult> LaunchByShellCommand(string command)
        {
            try
            {
                Logger.Info("Launch TalmeRo One by command:" + command);
                // UseShellExecute lets the shell resolve the command, so a URI opens with its
                // registered handler and no executable path is needed.
                var process = ProcessStarter.Start(new ProcessStartInfo(command) { UseShellExecute = true });
                await Task.Delay(500);

                // After the half-second wait, a process that has already exited counts as a
                // failure. A null process counts as success.
                if (process != null && process.HasExited)
                {
                    string error = "Process exited prematurely.";
                    Logger.Error(error + ": " + command);
                    return TaskResult.ToTaskResult(error);
                }

                return true;
            }
            catch (Exception ex)
            {
                string error = "Failed to launch app";
                Logger.Error(error, ex);
                return TaskResult.ToTaskResult(error);
            }
        }
    }

    /// <summary>
    /// default implementation using sessionbroker /_sessionbroker/ClientInfo
    /// </summary>
    internal sealed class DefaultSetupInformationRetriever : ISetupInformationRetriever, IProgressReporter
    {
        private const int MAX_RETRYCOUNT = 3;
        private const int REQUEST_TIMEOUT_SECONDS = 300;
        private readonly Action<string?>? reporter;
        private readonly IHttpClientFactory httpClientFactory;
        private readonly Logger logger = LogManager.GetCurrentClassLogger();

        public DefaultSetupInformationRetriever(IHttpClientFactory httpClientFactory, Action<string>? reporter = null)
        {
            this.reporter = reporter;
            this.httpClientFactory = httpClientFactory ?? throw new ArgumentNullException(nameof(httpClientFactory));
        }

        public async Task<WinzorClientSetupInformation> GetWinzorClientSetupInformationAsync(string clientInfoUrl)
        {
            using var httpClient = httpClientFactory.CreateClient();
            // The client-wide timeout is turned off, so each attempt's own 300-second token is the
            // only limit.
            httpClient.Timeout = Timeout.InfiniteTimeSpan; //using cancellation token to control the timeout
            int retryAttempt = 0;
            while (retryAttempt < MAX_RETRYCOUNT)
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(REQUEST_TIMEOUT_SECONDS));
                try
                {
                    // The dots grow with the attempt: three on the first, six on the second, nine
                    // on the third.
                    var dot = new string('.', (retryAttempt + 1) * 3);
                    ReportProgress(dot);
                    var response = await httpClient.GetAsync(clientInfoUrl, cts.Token);
                    // A non-success status code becomes an HttpRequestException, which is retried
                    // like a network error.
                    response.EnsureSuccessStatusCode();
                    var clientInfo = JsonConvert.DeserializeObject<WinzorClientSetupInformation>(await response.Content.ReadAsStringAsync());
                    if (clientInfo == null)
                    {
                        throw new JsonException("Deserialization resulted in null object");
                    }

                    return clientInfo;
                }
                catch (OperationCanceledException ex) when (cts.IsCancellationRequested)
                {
                    var message = $"Request to {clientInfoUrl} timed out after {REQUEST_TIMEOUT_SECONDS} seconds.";
                    logger.Info(message);
                    if (retryAttempt == MAX_RETRYCOUNT - 1)
                    {
                        throw new RetrieveSetupInfoException(message, ex);
                    }
                }
                catch (HttpRequestException ex)
                {
                    var message = $"Failed to get client setup information from {clientInfoUrl} after {MAX_RETRYCOUNT} attempts.";
                    logger.Info(message);
                    if (retryAttempt == MAX_RETRYCOUNT - 1)
                    {
                        throw new RetrieveSetupInfoException(message, ex);
                    }
                }
                catch (JsonException ex)
                {
                    // Malformed or null JSON is not retried; the first such failure throws at
                    // once.
                    var message = $"Failed to deserialize response from {clientInfoUrl}";
                    logger.Info(message);
                    throw new RetrieveSetupInfoException($"Failed to deserialize response from {clientInfoUrl}", ex);
                }

                //Retry Logic
                Console.WriteLine($"Retrying request to {clientInfoUrl}. Attempt {retryAttempt + 1} of {MAX_RETRYCOUNT}");
                // Reached only after a retryable failure that was not the last attempt; any other
                // exception type propagates to the caller.
                retryAttempt++;
            }

            // This section is never reached but needed to satisfy compiler.
            throw new InvalidOperationException($"Unexpected end of method reached");
        }

        public void ReportProgress(string message)
        {
            reporter?.Invoke(message);
            logger.Info(message);
        }
    }

    [Serializable]
    public class RetrieveSetupInfoException : Exception
    {
        public RetrieveSetupInfoException() { }
        public RetrieveSetupInfoException(string message) : base(message) { }
        public RetrieveSetupInfoException(string message, Exception inner) : base(message, inner) { }
    }

    internal static class ClientInfoExtensions
    {
        public static bool IsSandClient(this WinzorClientSetupInformation clientInfo)
        {
            // True for any package name other than the two built-in client names, a null name
            // included.
            return clientInfo.MsixPackageName != "TalmeRo-Next" &&
                   clientInfo.MsixPackageName != "TalmeRo-Client";
        }
    }

    public record TaskResult(bool IsSuccess, string? ErrorMessage = null, string? ErrorDetails = null, bool ShowError = true)
    {
        /// <summary>
        /// A null result counts as failure.
        /// </summary>
        public static bool ToBoolean(TaskResult? result) => result != null && result.IsSuccess;

        /// <summary>
        /// Only true converts implicitly, which lets steps write "return true". Converting false
        /// throws, so failures must go through ToTaskResult with a message.
        /// </summary>
        public static implicit operator TaskResult(bool value) => value
            ? new TaskResult(true)
            : throw new ArgumentOutOfRangeException(nameof(value), "Use message for false result with error.");

        public static TaskResult ToTaskResult(string errorMessage) => new TaskResult(false, errorMessage);

        public static TaskResult ToTaskResult(string errorMessage, string errorDetails) => new TaskResult(false, errorMessage, errorDetails);
    }

    internal class AppMessageBox : IMessageBox
    {
        public MessageBoxResult Show(string text, string caption = "TalmeRo Client", MessageBoxButton button = MessageBoxButton.OKCancel, MessageBoxImage icon = MessageBoxImage.Warning)
        {
            // Dispatcher.Invoke runs the box on the UI thread and blocks the caller until it
            // closes, so background tasks can call this.
            return Application.Current.Dispatcher.Invoke(() =>
                {
                    return MessageBox.Show(Application.Current.MainWindow, text, caption, button, icon);
                }
            );
        }

        public MessageBoxResult ShowWithDetails(string message, string details, string caption = "TalmeRo Client")
        {
            return Application.Current.Dispatcher.Invoke(() =>
                {
                    // Without details, a standard error box is shown and its result returned; with
                    // details, the detail dialog is shown and OK is always returned.
                    if (string.IsNullOrEmpty(details))
                    {
                        return MessageBox.Show(Application.Current.MainWindow, message, caption, MessageBoxButton.OK, MessageBoxImage.Error);
                    }

                    var dialog = new ErrorDetailDialog(message, details);
                    dialog.Owner = Application.Current.MainWindow;
                    dialog.ShowDialog();
                    return MessageBoxResult.OK;
                }
            );
        }
    }
}
