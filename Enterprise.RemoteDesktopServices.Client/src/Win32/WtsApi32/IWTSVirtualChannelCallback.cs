/*
 * COM callback for one channel: OnDataReceived delivers a message whose length cbSize sizes
 * pBuffer, and OnClose reports the channel's end.
 */
using System;
using System.Runtime.InteropServices;

namespace Win32.WtsApi32
{
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("A1230204-D6A7-11D8-B9FD-000BDBD1F198")]
    public interface IWTSVirtualChannelCallback
    {
        void OnDataReceived(uint cbSize, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] byte[] pBuffer);
        void OnClose();
    }
}//end Win32.WtsApi32
