/*
 * COM callback run when a connection reaches a listener. The implementer sets pbAccept and returns
 * the callback that will serve that channel.
 */
using System;
using System.Runtime.InteropServices;

namespace Win32.WtsApi32
{
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("A1230203-D6A7-11D8-B9FD-000BDBD1F198")]
    public interface IWTSListenerCallback
    {
        void OnNewChannelConnection(IWTSVirtualChannel pChannel, [MarshalAs(UnmanagedType.BStr)] string data, [MarshalAs(UnmanagedType.Bool)] out bool pbAccept, out IWTSVirtualChannelCallback ppCallback);
    }
}//end Win32.WtsApi32
