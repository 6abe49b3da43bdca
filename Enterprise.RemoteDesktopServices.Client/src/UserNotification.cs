/*
 * Central entry point for logging and showing errors. The log, message-box and notification
 * services can be swapped and fall back to built-in defaults when unset. WriteLog prefixes entries
 * with a channel id and can also keep timestamped lines in a connection history, which the next
 * WriteError drains into its entry. ReportUnhandledException logs an error and shows a message box
 * pointing the user to the error log folder.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Windows.Forms;

namespace Enterprise.RemoteDesktopServices.Client
{
    public static class UserNotification
    {
        private static ILogService logService;
        private static IMessageBoxService messageBoxService;
        private static INotificationService notificationService;

        /// <summary>
        /// Setting null makes the next read return the default again.
        /// </summary>
        internal static ILogService LogService { get => logService ?? global::Enterprise.RemoteDesktopServices.Client.LogService.Instance; set => logService = value; }
        internal static IMessageBoxService MessageBoxService { get => messageBoxService ?? InternalMessageBoxService.Instance; set => messageBoxService = value; }
        /// <summary>
        /// With no override, every read builds a new InternalNotificationService around the current
        /// MessageBoxService.
        /// </summary>
        internal static INotificationService NotificationService { get => notificationService ?? new InternalNotificationService(MessageBoxService); set => notificationService = value; }

        public static void ShowError(IWin32Window owner, string message, params object[] args)
        {
            // message is a composite format string; for example, "{0} failed" with "Save" shows
            // "Save failed".
            NotificationService.ShowError(owner, string.Format(CultureInfo.CurrentCulture, message, args));
        }

        public static void ShowError(string message, params object[] args)
        {
            ShowError(null, message, args);
        }

        public static void ReportUnhandledException(string message, Exception ex)
        {
            WriteError(message, ex);
            // A null exception shows "Unknown" in place of its message.
            ShowError("{0} ({1}).\r\nFor more information, please see logs: {2}", message, ex?.Message ?? "Unknown", global::Enterprise.RemoteDesktopServices.Client.LogService.ErrorsFolderPath);
        }

        public static void WriteError(string message, Exception ex)
        {
            var sb = new StringBuilder();
            // The first line holds the message, current client and version, and the drained
            // history lines follow it.
            sb.AppendLine($"{message}@[{ClientExtensions.GetCurrentClient()}]|[{ClientExtensions.Version}]");
            AppendConnectionLog();
            LogService.Log(sb.ToString(), ex);

            void AppendConnectionLog()
            {
                // At most the count read at the start is dequeued, so lines added meanwhile wait
                // for the next error, and each history line is written only once.
                for (int i = connectionHistoryLog.Count; i > 0; i--)
                {
                    if (connectionHistoryLog.TryDequeue(out var logMessage))
                    {
                        sb.AppendLine(logMessage);
                    }
                }
            }
        }

        private static readonly ConcurrentQueue<string> connectionHistoryLog = new ConcurrentQueue<string>();

        public static void WriteLog(string channelId, string message, bool enableExtraConnectionHistoryLog = false)
        {
            if (enableExtraConnectionHistoryLog)
            {
                // The stamp uses UTC in the round-trip "o" format and is separated from the
                // message by two tabs.
                var logMessage = $"{DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)}\t\t{message}";
                connectionHistoryLog.Enqueue(logMessage);
            }
            WriteLog(channelId, () => message);
        }

        public static void WriteLog(string channelId, Func<string> message)
        {
            // The message delegate is evaluated on every call, and its text follows the channel id
            // after two tabs.
            LogService.Log($"{channelId}\t\t{message()}");
        }

        private sealed class InternalNotificationService : INotificationService
        {
            private readonly IMessageBoxService messageBoxService;
            public InternalNotificationService(IMessageBoxService messageBoxService)
            {
                this.messageBoxService = messageBoxService ?? throw new ArgumentNullException(nameof(messageBoxService));
            }

            public void ShowError(IWin32Window owner, string text, string caption)
            {
                messageBoxService.Show(owner, text, caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            public void ShowError(IWin32Window owner, string text)
            {
                // The caption comes from the current client.
                ShowError(owner, text, ClientExtensions.GetCurrentClientErrorCaption());
            }
        }

        private sealed class InternalMessageBoxService : IMessageBoxService
        {
            private InternalMessageBoxService()
            {
            }

            public static readonly IMessageBoxService Instance = new InternalMessageBoxService();

            public DialogResult Show(IWin32Window owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
            {
                // The box is modal to owner when one is given.
                return MessageBox.Show(owner, text, caption, buttons, icon);
            }
        }
    }
}
