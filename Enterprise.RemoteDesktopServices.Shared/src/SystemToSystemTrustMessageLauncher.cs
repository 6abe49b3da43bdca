/*
 * Delegate type for a callback that receives a post URL string.
 */
namespace Enterprise.RemoteDesktopServices {
    public delegate void SystemToSystemTrustMessageLauncher(string postUrl);
}
