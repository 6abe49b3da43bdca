/*
 * Wraps another ILogService. Each entry goes to the inner log first, then to every registered hook
 * with one shared UTC timestamp, then into a rolling buffer of the 20 most recent entries. A newly
 * added hook is first replayed that buffer, so a late subscriber sees recent history before live
 * entries.
 */
using System;
using System.Collections.Concurrent;

namespace Enterprise.RemoteDesktopServices.Client
{
    internal class PipeServerLogService : ILogService
    {
        private readonly ILogService logService;
        /// <summary>
        /// The delegate is its own key, so adding an equal hook twice is ignored and removal needs
        /// an equal delegate.
        /// </summary>
        private readonly ConcurrentDictionary<NotificationHook, NotificationHook> notificationHooks = new ConcurrentDictionary<NotificationHook, NotificationHook>();
        private readonly ConcurrentQueue<(DateTime utc, string message, Exception ex)> logBuffer = new ConcurrentQueue<(DateTime, string, Exception)>();
        /// <summary>
        /// This counts down from 20 as the buffer fills. Once it reaches zero, every enqueue is
        /// paired with a dequeue, so the buffer stays at 20 entries.
        /// </summary>
        private int logBufferRemaining = 20;
        public PipeServerLogService(ILogService logService)
        {
            this.logService = logService;
        }
        public void Log(string message)
        {
            logService.Log(message);
            var utc = DateTime.UtcNow;

            foreach (var notificationHook in notificationHooks.Values)
            {
                // Hooks run synchronously on the logging thread before the entry is buffered.
                notificationHook(utc, message, null);
            }

            // Under a lock, so two threads can't both count down and leave the buffer over 20.
            lock (logBuffer)
            {
                logBuffer.Enqueue((utc, message, null));
                if (logBufferRemaining <= 0)
                {
                    logBuffer.TryDequeue(out _);
                }
                else
                {
                    logBufferRemaining -= 1;
                }
            }

        }

        public void Log(string message, Exception ex)
        {
            logService.Log(message, ex);
            var utc = DateTime.UtcNow;

            foreach (var notificationHook in notificationHooks.Values)
            {
                notificationHook(utc, message, ex);
            }

            // Under a lock, so two threads can't both count down and leave the buffer over 20.
            lock (logBuffer)
            {
                logBuffer.Enqueue((utc, message, ex));
                if (logBufferRemaining <= 0)
                {
                    logBuffer.TryDequeue(out _);
                }
                else
                {
                    logBufferRemaining -= 1;
                }
            }
        }

        public void HookNotificationService(NotificationHook notificationHook)
        {
            if (notificationHooks.TryAdd(notificationHook, notificationHook))
            {
                // ToArray takes an oldest-first snapshot, so the replay follows logging order.
                var history = logBuffer.ToArray();
                foreach (var historyItem in history)
                {
                    notificationHook(historyItem.utc, historyItem.message, historyItem.ex);
                }
            }
        }

        public void UnHookNotificationService(NotificationHook notificationHook)
        {
            // Removing a hook that was never added does nothing.
            notificationHooks.TryRemove(notificationHook, out _);
        }
    }
}
