/*
 * Abstracts Remote Desktop Services calls. VirtualChannelOpen returns a handle that the stream and
 * close calls then take, and a window handle can be registered or unregistered for session
 * notifications.
 */
using System.IO;

namespace Enterprise.RemoteDesktopServices
{
    /// <summary>
    /// Interface for making calls to WtsApi
    /// </summary>
    public interface IWtsApi
    {
        nint VirtualChannelOpen(string virtualName, bool dynamic);

        Stream VirtualChannelGetStream(nint channelHandle);

        bool VirtualChannelClose(nint channelHandle);

        bool RegisterSessionNotification(nint hWnd);

        bool UnregisterSessionNotification(nint hWnd);

    }
}
