/*
 * COM interface of the channel manager; CreateListener registers a callback for new connections on
 * a channel, whose name is passed as an ANSI string.
 */
using System;
using System.Runtime.InteropServices;

namespace Win32.WtsApi32
{
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("A1230205-D6A7-11D8-B9FD-000BDBD1F198")]
    public interface IWTSVirtualChannelManager
    {
        void CreateListener([MarshalAs(UnmanagedType.LPStr)] string pszChannelName, uint uFlags, IWTSListenerCallback pListenerCallback, out IWTSListener ppListener);
    }
}//end Win32.WtsApi32
