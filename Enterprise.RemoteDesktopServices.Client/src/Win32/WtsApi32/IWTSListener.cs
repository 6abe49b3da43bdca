/*
 * COM interface of a listener made by the channel manager; GetConfiguration returns its property
 * bag as an untyped IUnknown object.
 */
using System;
using System.Runtime.InteropServices;

namespace Win32.WtsApi32
{
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("A1230206-9A39-4D58-8674-CDB4DFF4E73B")]
    public interface IWTSListener
    {
        void GetConfiguration([MarshalAs(UnmanagedType.IUnknown)] out object ppPropertyBag);
    }
}//end Win32.WtsApi32
