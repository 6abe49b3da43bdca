/*
 * Receives the initial session connect and each session switch with its reason.
 */
using Microsoft.Win32;

namespace Enterprise.RemoteDesktopServices
{
    public interface IWtsSessionSwitchCallback
    {
        void OnSessionInitialConnect();

        void OnSessionSwitch(SessionSwitchReason reason);
    }
}
