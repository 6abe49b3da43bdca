/*
 * Bridges the host's dynamic virtual channel plug-in interface to the application's message
 * channels. When the host calls Initialize with a channel manager, the plug-in registers one
 * listener under the name from GetChannelName, with this object as the callback. Each incoming
 * connection becomes an EnterpriseChannel. That channel is accepted, added to a static list shared
 * by all instances, and sent initialization messages on a background task. Channels leave the list
 * through OnClosed, and readers of the list work on copied snapshots.
 */
using System;
using System.Threading;
using Enterprise.RemoteDesktopServices.MessageElements;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Collections.Generic;
using JALMERIX.OpenIDConnect.Login;
using WtsApi32 = Win32.WtsApi32;
using Environment = System.Environment;
using File = System.IO.File;

namespace Enterprise.RemoteDesktopServices.Client
{
    public delegate void NotificationHook(DateTime utc, string message, Exception ex);
    public delegate OIDCLogin OIDCLoginFactory();
    public abstract class WtsPlugin : WtsApi32.IWTSPlugin, WtsApi32.IWTSListenerCallback
    {
        WtsApi32.IWTSListener listener;

        /// <summary>
        /// Shared by every plug-in instance. Adding, removing and copying all lock on this list
        /// itself.
        /// </summary>
        static List<EnterpriseChannel> allChannels = new List<EnterpriseChannel>();
        private readonly ClientEntry clientEntry;

        protected WtsPlugin(ClientEntry clientEntry)
        {
            // Global setup runs first. Initialize later refuses to create a listener unless
            // ClientExtensions reports that it is initialized.
            PluginInitializer.Do(clientEntry);
            this.clientEntry = clientEntry;
        }

        #region WtsApi32.IWTSPlugin Members

        void WtsApi32.IWTSPlugin.Initialize(WtsApi32.IWTSVirtualChannelManager pChannelMgr)
        {
            // Without completed initialization, the plug-in logs and returns, so no listener
            // exists and no channel is ever accepted.
            if (!ClientExtensions.Initialized)
            {
                UserNotification.WriteLog(nameof(WtsPlugin), "Initialize failed as PluginInitializer is uninitialized", true);
                return;
            }

            RunPipeServers();

            // The listener is created at most once per instance, and only when the host supplies a
            // channel manager. Flags are 0, and this object receives the connection callbacks.
            if (listener == null && pChannelMgr != null)
            {
                string channelName = GetChannelName();
                pChannelMgr.CreateListener(channelName, 0, this, out listener);
                UserNotification.WriteLog(nameof(WtsPlugin), $"Listener created for channel {channelName}", true);
            }

            UserNotification.WriteLog(nameof(WtsPlugin), "Initialized", true);
        }

        /// <summary>
        /// Because of Conditional, calls to this method are compiled out unless DEBUG is defined at
        /// the call site. When DAT_IS_TESTING parses as true, nothing starts; otherwise the current
        /// log service is wrapped in a PipeServerLogService and both pipe servers are started.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        static void RunPipeServers()
        {
            if (bool.TryParse(Environment.GetEnvironmentVariable("DAT_IS_TESTING"), out var isTesting) && isTesting)
            {
                return;
            }
            UserNotification.LogService = new PipeServerLogService(UserNotification.LogService);
            DiagnosticPipe.RunServer();
            TestingPipe.RunServer();
        }

        /// <summary>
        /// Subclasses override this to listen on a different channel name.
        /// </summary>
        protected virtual string GetChannelName() => "EDIENT";

        /// <summary>
        /// Returns a copy taken under the lock, so callers can iterate while channels are added or
        /// closed. The EnterpriseChannel array is returned as MessageChannel[] through array
        /// covariance.
        /// </summary>
        public static MessageChannel[] AllChannels
        {
            get
            {
                EnterpriseChannel[] currentChannels;

                lock (allChannels)
                {
                    currentChannels = new EnterpriseChannel[allChannels.Count];
                    allChannels.CopyTo(currentChannels);
                }

                return currentChannels;
            }
        }

        /// <summary>
        /// True only with two or more registered channels; for example, a single channel gives
        /// false.
        /// </summary>
        public static bool IsMultiChannel => allChannels.Count > 1;

        /// <summary>
        /// Sends to a snapshot, so a channel closed after the copy is taken still receives this
        /// call.
        /// </summary>
        public static void SendAll(byte[] data)
        {
            foreach (MessageChannel channel in AllChannels)
            {
                channel.Send(data);
            }
        }

        void WtsApi32.IWTSPlugin.Connected()
        {
            UserNotification.WriteLog(nameof(WtsPlugin), "IWTSPlugin.Connected", true);
        }

        void WtsApi32.IWTSPlugin.Disconnected(uint dwDisconnectCode)
        {
            UserNotification.WriteLog(nameof(WtsPlugin), "IWTSPlugin.Disconnected", true);
        }

        void WtsApi32.IWTSPlugin.Terminated()
        {
            UserNotification.WriteLog(nameof(WtsPlugin), "IWTSPlugin.Terminated", true);
        }

        /// <summary>
        /// Every connection is accepted. The new EnterpriseChannel serves both as the host's
        /// callback for channel events and as the list entry. The handshake runs on a separate
        /// task, so this callback returns without waiting through the 100 ms sleep and the wait of
        /// up to 6 seconds.
        /// </summary>
        void WtsApi32.IWTSListenerCallback.OnNewChannelConnection(WtsApi32.IWTSVirtualChannel pChannel, string data, [MarshalAs(UnmanagedType.Bool)] out bool pbAccept, out WtsApi32.IWTSVirtualChannelCallback ppCallback)
        {
            UserNotification.WriteLog(nameof(WtsPlugin), "New Channel Connected", true);
            InitializeShellHookIfNeeded();
            pbAccept = true;
            EnterpriseChannel enterpriseChannel = new EnterpriseChannel(pChannel);
            ppCallback = enterpriseChannel;
            AddChannel(enterpriseChannel);

            new Task(() => SendInitializationMessage(enterpriseChannel)).Start();
        }

        /// <summary>
        /// Runs on each new connection, and the decision is logged either way. A subclass can skip
        /// the shell hook by returning false from NeedShellHookInitialize.
        /// </summary>
        internal void InitializeShellHookIfNeeded()
        {
            bool needsInitialize = NeedShellHookInitialize();
            UserNotification.WriteLog(nameof(WtsPlugin), "ShellHook.Initialize: " + needsInitialize, false);

            if (needsInitialize)
            {
                ShellHook.Initialize();
            }
        }

        protected virtual bool NeedShellHookInitialize() => true;

        protected static void AddChannel(EnterpriseChannel enterpriseChannel)
        {
            lock (allChannels)
            {
                allChannels.Add(enterpriseChannel);
            }
        }

        /// <summary>
        /// Ample time should be given before presenting the dialog so as to allow the RDP Client
        /// send back the messages it sends.
        /// </summary>
        private void SendInitializationMessage(EnterpriseChannel channel)
        {
            // After a 100 ms pause, INIT is sent first. ININ follows only if the channel signals
            // within 6000 ms that its server message loop is ready. On timeout, an error is logged
            // and ININ is never sent.
            Thread.Sleep(100);
            SendInitializationMessageCoreLegacy(channel);
            if (channel.IsServerMessageLoopReady.WaitOne(6000))
            {
                SendInitializationMessageCore(channel);
            }
            else
            {
                UserNotification.WriteError("Wait timeout for IsServerMessageLoopReady", null);
            }
        }

        protected void SendInitializationMessageCoreLegacy(EnterpriseChannel channel)
        {
            // Both messages carry the same payload, the registered message types and the version
            // string; only the tag differs.
            bool success = channel.SendMessage("INIT", new InitializationMessage(MessageHandlers.RegisteredMessageTypes, ClientVersionString));
            UserNotification.WriteLog(nameof(WtsPlugin), "SendInitializationMessageCoreLegacy " + (success ? "OK" : "Failed"), true);
        }

        protected void SendInitializationMessageCore(EnterpriseChannel channel)
        {
            var success = channel.SendMessage("ININ", new InitializationMessage(MessageHandlers.RegisteredMessageTypes, ClientVersionString));
            UserNotification.WriteLog(nameof(WtsPlugin), "SendInitializationMessageCore " + (success ? "OK" : "Failed"), true);
        }

        protected virtual string ClientVersionString => ClientVersion.Version.ToString();

        internal static void OnClosed(EnterpriseChannel enterpriseChannel)
        {
            lock (allChannels)
            {
                // Removing a channel that is not in the list changes nothing.
                allChannels.Remove(enterpriseChannel);
            }
        }


        /// <summary>
        /// An empty method, and calls to it are removed unless DEBUG is defined.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        public static void UnregisterUnhandledExceptionHandlers() { }

        #endregion

    }

    /// <summary>
    /// Passed to PluginInitializer.Do by the WtsPlugin constructor.
    /// </summary>
    public enum ClientEntry
    {
        None,
        Rds,
        Citrix,
    }

    internal enum DriveMappingState
    {
        NotSure,
        Enabled,
        Disabled,
    }
}
