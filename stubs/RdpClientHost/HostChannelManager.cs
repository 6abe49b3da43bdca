/*
 * Stand-in for the remote-desktop client's dynamic virtual channel manager: the client's part of
 * the channel API and no more. Plug-ins create listeners on it; Open plays the server opening a
 * channel of that name, and HostChannel carries frames between the plug-in and whoever plays the
 * server application.
 */
using System;
using System.Collections.Generic;
using Win32.WtsApi32;

namespace RdpClientHost
{
    public sealed class HostChannelManager : IWTSVirtualChannelManager
    {
        readonly Dictionary<string, IWTSListenerCallback> listeners = new Dictionary<string, IWTSListenerCallback>();

        public void CreateListener(string pszChannelName, uint uFlags, IWTSListenerCallback pListenerCallback, out IWTSListener ppListener)
        {
            lock (listeners)
            {
                listeners[pszChannelName] = pListenerCallback;
            }
            ppListener = new HostListener();
        }

        /// <summary>
        /// Opens a channel to the listener of that name; null when none listens or it refuses.
        /// Every frame the plug-in writes goes to onWrite.
        /// </summary>
        public HostChannel Open(string channelName, Action<byte[]> onWrite)
        {
            IWTSListenerCallback listener;
            lock (listeners)
            {
                if (!listeners.TryGetValue(channelName, out listener))
                {
                    return null;
                }
            }

            var channel = new HostChannel(onWrite);
            listener.OnNewChannelConnection(channel, null, out bool accept, out IWTSVirtualChannelCallback callback);
            if (!accept)
            {
                return null;
            }
            channel.Callback = callback;
            return channel;
        }

        sealed class HostListener : IWTSListener
        {
            public void GetConfiguration(out object ppPropertyBag)
            {
                ppPropertyBag = null;
            }
        }
    }

    public sealed class HostChannel : IWTSVirtualChannel
    {
        readonly Action<byte[]> onWrite;

        internal HostChannel(Action<byte[]> onWrite)
        {
            this.onWrite = onWrite;
        }

        internal IWTSVirtualChannelCallback Callback { get; set; }

        /// <summary>
        /// A frame from the server application to the plug-in.
        /// </summary>
        public void Receive(byte[] frame)
        {
            Callback.OnDataReceived((uint)frame.Length, frame);
        }

        public void Write(uint cbSize, byte[] pBuffer, object pReserved)
        {
            var frame = new byte[cbSize];
            Array.Copy(pBuffer, frame, cbSize);
            onWrite(frame);
        }

        public void Close()
        {
            Callback.OnClose();
        }
    }
}
