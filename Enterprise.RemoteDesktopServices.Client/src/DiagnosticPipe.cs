/*
 * Streams log entries to a pipe client. The current user has full control, and the NetworkService
 * and LocalService accounts get read/write access. Each connection registers a hook on the
 * PipeServerLogService, which first replays the buffered recent entries and then forwards live
 * ones. A writer puts them on the pipe one at a time. Client input is read and discarded, and a
 * watcher closes the pipe when the client disconnects.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Enterprise.RemoteDesktopServices.Client
{
    internal static class DiagnosticPipe
    {
        private const string ServerPipeName = "A3423AD7-2DE2-46FD-B77A-7D657BD989EE";

        public static void RunServer()
        {
            var pipeSecurity = new PipeSecurity();

            {
                var rule = new PipeAccessRule(System.Security.Principal.WindowsIdentity.GetCurrent().User, PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow);
                pipeSecurity.AddAccessRule(rule);
            }
            {
                // The service accounts get only read/write rights, not full control.
                var rule = new PipeAccessRule(new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.NetworkServiceSid, null), PipeAccessRights.ReadWrite, System.Security.AccessControl.AccessControlType.Allow);
                pipeSecurity.AddAccessRule(rule);
            }
            {
                var rule = new PipeAccessRule(new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.LocalServiceSid, null), PipeAccessRights.ReadWrite, System.Security.AccessControl.AccessControlType.Allow);
                pipeSecurity.AddAccessRule(rule);
            }
            Task.Run(() => PipeServer.RunServerAsync(ServerPipeName, pipeSecurity, HandleClient).Wait());
        }

        private static Task HandleClient(NamedPipeServerStream pipeServer)
        {
            // The returned task completes only once all three tasks have finished.
            return Task.WhenAll(ReadAsync(pipeServer), WriteAsync(pipeServer), CheckPipe(pipeServer));
        }

        private static async Task CheckPipe(NamedPipeServerStream pipeServer)
        {
            while (true)
            {
                if (!pipeServer.IsConnected)
                {
                    pipeServer.Close();
                    break;
                }

                await Task.Delay(500);
            }
        }

        private static async Task ReadAsync(NamedPipeServerStream pipeServer)
        {
            try
            {
                while (true)
                {
                    using (var sr = new StreamReader(pipeServer, Encoding.UTF8, true, 1024, leaveOpen: true))
                    {
                        // Client input is read and discarded; the loop exists only to drain the
                        // pipe.
                        _ = await sr.ReadLineAsync();
                    }
                }
            }
            finally
            {
                pipeServer.Close();
            }
        }

        private static async Task WriteAsync(NamedPipeServerStream pipeServer)
        {
            var pipeActions = new ConcurrentQueue<Func<Task>>();
            using (var blockMe = new SemaphoreSlim(0))
            {
                // This runs on the logging thread and only queues a write and signals, so logging
                // never waits on pipe I/O.
                void sendMessage(DateTime utc, string message, Exception ex)
                {
                    pipeActions.Enqueue(async () =>
                    {
                        using (var sw = new StreamWriter(pipeServer, new UTF8Encoding(false, true), 1024, leaveOpen: true) { AutoFlush = true })
                        {
                            // Each entry is the round-trip UTC time, two tabs, the message, CRLF,
                            // then the exception text, which is empty when ex is null.
                            await sw.WriteAsync($"{utc.ToString("o", CultureInfo.InvariantCulture)}\t\t{message}\r\n{ex}");
                        }
                    });
                    blockMe.Release();
                }

                // The cast requires UserNotification.LogService to be a PipeServerLogService and
                // throws otherwise. Hooking replays the buffered history into pipeActions straight
                // away.
                var notificationHook = new NotificationHook(sendMessage);
                ((PipeServerLogService)UserNotification.LogService).HookNotificationService(notificationHook);
                try
                {
                    while (pipeServer.IsConnected)
                    {
                        // The wait ends every half second, so a client that has gone ends the
                        // loop even when no entry is logged.
                        await blockMe.WaitAsync(500);
                        // Each release matches one enqueue, so an empty queue is skipped instead
                        // of ending the loop.
                        if (!pipeActions.TryDequeue(out var pipeAction))
                        {
                            continue;
                        }
                        // Awaiting each write before the next keeps entries in order and stops
                        // writes from overlapping. A failed write leaves the loop through finally.
                        await pipeAction();
                    }
                }
                finally
                {
                    // Unhooking stops the log service from queueing writes for this closed pipe.
                    pipeServer.Close();
                    ((PipeServerLogService)UserNotification.LogService).UnHookNotificationService(notificationHook);
                }
            }
        }
    }
}
