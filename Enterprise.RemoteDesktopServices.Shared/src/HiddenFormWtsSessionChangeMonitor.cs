/*
 * Watches Windows terminal-session changes on a dedicated thread. That thread creates a hidden
 * native window, registers it for session notifications and runs a WinForms message loop. Window
 * messages are forwarded to a WtsSessionChangeMessageHandler that holds the same callback
 * dictionary by reference, so callbacks added or removed later are seen by it. Other threads post
 * work to the pump thread through its Dispatcher, and Close tears down the window, the loop and
 * the thread in that order.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Threading;
using TalmeRo.Common;
using Microsoft.Win32;

namespace Enterprise.RemoteDesktopServices
{
    public class HiddenFormWtsSessionChangeMonitor
    {
        private Thread messagePumpThread;
        private Dispatcher messagePumpThreadDispatcher;

        private readonly ManualResetEvent messagePumpStarted = new ManualResetEvent(false);
        private MessageHandler messageHandler;
        /// <summary>
        /// Keyed by caller-chosen ids; TryAdd returns false for a duplicate id and leaves the first
        /// callback in place.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, IWtsSessionSwitchCallback> callbacks = new ConcurrentDictionary<Guid, IWtsSessionSwitchCallback>();

        public HiddenFormWtsSessionChangeMonitor(IWtsSessionSwitchCallback callback) : this(Guid.NewGuid(), callback)
        {
        }

        public HiddenFormWtsSessionChangeMonitor(Guid callbackIdentifier, IWtsSessionSwitchCallback callback)
        {
            TryAddCallback(callbackIdentifier, callback);

            messagePumpThread = new Thread(() =>
            {
                RunMessagePump();
            })
            {
                Name = "HiddenFormWtsSessionChangeMonitorMessagePump"
            };
            messagePumpThread.Start();

            // Blocks up to 30 seconds for the pump thread to create its window. On timeout the
            // constructor returns anyway, and Invoke stays a no-op until the dispatcher is set.
            messagePumpStarted.WaitOne(30 * 1000);
        }

        private void Invoke(Action action, bool async = true)
        {
            // Local copies, so a concurrent Close that clears the fields cannot null them between
            // the check and the use.
            var messageHandler = this.messageHandler;
            if (messageHandler == null)
                return;

            var dispatcher = messagePumpThreadDispatcher;
            if (dispatcher == null)
                return;

            try
            {
                var method = new MethodInvoker(action);

                // BeginInvoke queues the action and returns; Invoke blocks the caller until the
                // pump thread has run it. Non-critical dispatch errors are swallowed.
                if (async)
                    dispatcher.BeginInvoke(method);
                else
                    dispatcher.Invoke(method);
            }
            catch (Exception exception)
            {
                if (exception.IsCriticalException())
                    throw;
            }
        }

        public void InitialConnect()
        {
            // Runs synchronously, so each callback's OnSessionInitialConnect has returned before
            // this method does.
            Invoke(() =>
            {
                foreach (var callback in callbacks.Values)
                {
                    callback.OnSessionInitialConnect();
                }
            }, false);
        }

        public void PostReconnect()
        {
            Invoke(() =>
            {
                foreach (var callback in callbacks.Values)
                {
                    // Reports a disconnect and then a connect to each callback, in that order,
                    // without the caller waiting for either.
                    callback.OnSessionSwitch(SessionSwitchReason.RemoteDisconnect);
                    callback.OnSessionSwitch(SessionSwitchReason.RemoteConnect);
                }
            });
        }

        public bool TryAddCallback(Guid identifier, IWtsSessionSwitchCallback callback)
        {
            return callbacks.TryAdd(identifier, callback);
        }

        public bool TryRemoveCallback(Guid identifier)
        {
            return callbacks.TryRemove(identifier, out _);
        }

        public int CallbackCount => callbacks.Count;

        public void Close()
        {
            var messagePumpThread = this.messagePumpThread;
            if (messagePumpThread != null && messagePumpThread.IsAlive)
            {
                if (messagePumpThreadDispatcher != null)
                {
                    var messageHandler = this.messageHandler;
                    if (messageHandler != null)
                    {
                        // The window must be unregistered and destroyed on the thread that created
                        // it, so this is posted there; each posted step is waited on for at most
                        // one second.
                        messagePumpThreadDispatcher.BeginInvoke(
                            new MethodInvoker(messageHandler.DestroyHandle)).Wait(TimeSpan.FromSeconds(1));
                        this.messageHandler = null;
                    }

                    messagePumpThreadDispatcher.BeginInvoke(new MethodInvoker(Application.ExitThread)).Wait(TimeSpan.FromSeconds(1));
                }

                // RunMessagePump catches the abort and resets it, so the thread ends without an
                // unhandled ThreadAbortException.
                messagePumpThread.Abort();
                this.messagePumpThread = null;
            }

            IsClosed = true;
        }

        public bool IsClosed { get; private set; }

        private void RunMessagePump()
        {
            try
            {
                try
                {
                    SetMessageHandler();
                    messagePumpThreadDispatcher = Dispatcher.CurrentDispatcher;
                }
                finally
                {
                    // Signalled in finally so the waiting constructor is released even when
                    // creating the window throws.
                    messagePumpStarted.Set();
                }

                // Runs the message loop on this thread; Close ends it by posting
                // Application.ExitThread.
                Application.Run();
            }
            catch (Win32Exception)
            {
            }
            catch (ThreadAbortException)
            {
                Thread.ResetAbort();
            }
        }

        protected void SetMessageHandler()
        {
            this.messageHandler = CreateMessageHandler(callbacks);
        }

        /// <summary>
        /// Overridable so a subclass can supply its own handler; it runs on the pump thread, which
        /// then owns the window.
        /// </summary>
        protected virtual MessageHandler CreateMessageHandler(ConcurrentDictionary<Guid, IWtsSessionSwitchCallback> callbacksForHandler)
        {
            return new MessageHandler(callbacksForHandler);
        }

        /// <summary>
        /// Creates no thread or window, so Invoke does nothing and Close only marks the monitor
        /// closed.
        /// </summary>
        internal HiddenFormWtsSessionChangeMonitor()
        {
        }

        public class MessageHandler : NativeWindow
        {
            private readonly WtsSessionChangeMessageHandler handler;
            private bool registered;

            public MessageHandler(ConcurrentDictionary<Guid, IWtsSessionSwitchCallback> callbacks)
            {
                handler = new WtsSessionChangeMessageHandler(callbacks);
                CreateHandle(new CreateParams());
                // Records whether registration succeeded, so DestroyHandle only unregisters a
                // handle that was registered.
                registered = WtsApi.Instance.RegisterSessionNotification(Handle);
            }

            protected override void WndProc(ref Message m)
            {
                base.WndProc(ref m);

                handler.WndProc(m.Msg, m.WParam);
            }

            public override void DestroyHandle()
            {
                if (registered)
                {
                    // Cleared before unregistering, so a second DestroyHandle call skips the
                    // unregister even if the first attempt failed.
                    registered = false;
                    try
                    {
                        WtsApi.Instance.UnregisterSessionNotification(Handle);
                    }
                    catch (Exception unexpectedException)
                    {
                        if (unexpectedException.IsCriticalException())
                            throw;
                    }
                }

                base.DestroyHandle();
            }
        }
    }
}
