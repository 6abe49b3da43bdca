// Stand-in for the maker's framework (TalmeRo.Interop): facts about the Windows remote session this
// process runs in (wtsapi32; Windows only).
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace TalmeRo.Interop
{
    public class TerminalService
    {
        private static readonly IntPtr WTS_CURRENT_SERVER_HANDLE = IntPtr.Zero;
        private const int WTS_CURRENT_SESSION = -1;

        public enum WTS_INFO_CLASS
        {
            WTSClientInfo = 23,
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct WTSCLIENT
        {
            /// <summary>
            /// Only ClientName, the first field of Windows' WTSCLIENTW, is declared, so
            /// PtrToStructure copies just that leading 21-character span of the returned buffer and
            /// reads none of the later client fields.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 21)]
            public string ClientName;
        }

        public bool IsWTSSession => SystemInformation.TerminalServerSession;

        public T GetSessionClientInfo<T>(WTS_INFO_CLASS infoClass) where T : struct
        {
            if (!WTSQuerySessionInformation(WTS_CURRENT_SERVER_HANDLE, WTS_CURRENT_SESSION, infoClass, out var buffer, out _))
                throw new Win32Exception();

            try
            {
                return (T)Marshal.PtrToStructure(buffer, typeof(T));
            }
            finally
            {
                WTSFreeMemory(buffer);
            }
        }

        [DllImport("wtsapi32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "WTSQuerySessionInformationW")]
        private static extern bool WTSQuerySessionInformation(IntPtr server, int sessionId, WTS_INFO_CLASS infoClass, out IntPtr buffer, out int bytesReturned);

        [DllImport("wtsapi32.dll")]
        private static extern void WTSFreeMemory(IntPtr memory);
    }
}
