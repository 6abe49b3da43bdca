/*
 * COM interface the remote-desktop client calls on a plug-in. Initialize hands over the channel
 * manager, and the rest report connection, disconnection with a code, and termination.
 */
using System;
using System.Runtime.InteropServices;

namespace Win32.WtsApi32
{
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("A1230201-1439-4E62-A414-190D0AC3D40E")]
    public interface IWTSPlugin
    {
        void Initialize(IWTSVirtualChannelManager pChannelMgr);
        void Connected();
        void Disconnected(uint dwDisconnectCode);
        void Terminated();
    }
}//end Win32.WtsApi32
