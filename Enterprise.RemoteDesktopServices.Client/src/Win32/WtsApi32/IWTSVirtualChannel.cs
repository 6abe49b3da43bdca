/*
 * Declares the COM interface for one open virtual channel: Write sends cbSize bytes from the
 * buffer, and Close shuts it.
 */
using System;
using System.Runtime.InteropServices;

namespace Win32.WtsApi32
{
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("A1230207-D6A7-11D8-B9FD-000BDBD1F198")]
    public interface IWTSVirtualChannel
    {
        void Write(uint cbSize, [MarshalAs(UnmanagedType.LPArray)] byte[] pBuffer, [MarshalAs(UnmanagedType.IUnknown)] object pReserved);
        void Close();
    }
}//end Win32.WtsApi32
