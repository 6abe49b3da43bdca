/*
 * Records the client entry the plug-in was started under and derives from it whether setup has
 * run, whether the client is Citrix, which version to report and the client name used in error
 * captions. It also reads a window's title through user32.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using TalmeRo.Interop;

namespace Enterprise.RemoteDesktopServices.Client
{
    /// <summary>
    /// The client entry the plug-in was started for, set once by PluginInitializer, and what follows
    /// from it.
    /// </summary>
    public static class ClientExtensions
    {
        public static ClientEntry Entry { get; internal set; }

        /// <summary>
        /// True once Entry holds anything other than None.
        /// </summary>
        public static bool Initialized => Entry != ClientEntry.None;

        public static bool IsCitrix => Entry == ClientEntry.Citrix;

        public static Version Version => IsCitrix ? ClientCitrixVersion.Version : ClientVersion.Version;

        public static string GetCurrentClient() => IsCitrix ? "Citrix" : "Remote Desktop";

        public static string GetCurrentClientErrorCaption() => GetCurrentClient() + " Error";

        public static string GetWindowCaption(UIntPtr hWnd)
        {
            // Titles are capped by this capacity: GetWindowText copies at most 255 characters plus
            // the terminator, so longer titles come back truncated.
            var caption = new StringBuilder(256);
            GetWindowText(UnsafeNativeMethods.Convert(hWnd), caption, caption.Capacity);
            return caption.ToString();
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);
    }
}
