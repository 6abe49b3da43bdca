// Stand-in for the maker's framework (TalmeRo.Interop): the Windows window and OLE calls the suite
// makes (user32, ole32); here libuser32.so from stubs/native answers the user32 ones.
using System;
using System.Runtime.InteropServices;

namespace TalmeRo.Interop
{
    public static class UnsafeNativeMethods
    {
        public delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        [DllImport("user32.dll")]
        public static extern bool EnumWindows(EnumWindowsProc callback, IntPtr lParam);

        [DllImport("user32.dll")]
        public static extern int GetWindowThreadProcessId(IntPtr hWnd, out IntPtr processId);

        [DllImport("user32.dll")]
        public static extern bool GetWindowRect(IntPtr hWnd, out RECT rect);

        [DllImport("user32.dll")]
        public static extern bool PostMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        public static IntPtr Convert(UIntPtr handle) => unchecked((IntPtr)(long)handle.ToUInt64());

        public static UIntPtr Convert(IntPtr handle) => unchecked((UIntPtr)(ulong)handle.ToInt64());
    }

    public static class NativeMethods
    {
        public static int SendMessage(IntPtr hWnd, int msg, int wParam, int lParam)
        {
            return unchecked((int)SendMessage(hWnd, msg, new IntPtr(wParam), new IntPtr(lParam)).ToInt64());
        }

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        public static class Util
        {
            /// <summary>
            /// An lParam of two signed 16-bit values: low in the low word, high in the high word.
            /// </summary>
            public static int PackedSignedLParam(int low, int high) => (high << 16) | (low & 0xFFFF);
        }
    }

    public static class COM
    {
        private const int DRAGDROP_E_ALREADYREGISTERED = unchecked((int)0x80040101);

        [StructLayout(LayoutKind.Sequential)]
        public struct POINTL
        {
            public int x;
            public int y;
        }

        /// <summary>
        /// OLE's IDropTarget, which a window registered with RegisterDragDropEx calls during a drag.
        /// </summary>
        [ComImport, Guid("00000122-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        public interface IOleDropTarget
        {
            [PreserveSig]
            int OleDragEnter([MarshalAs(UnmanagedType.Interface)] object pDataObj, int grfKeyState, POINTL pt, ref int pdwEffect);

            [PreserveSig]
            int OleDragOver(int grfKeyState, POINTL pt, ref int pdwEffect);

            [PreserveSig]
            int OleDragLeave();

            [PreserveSig]
            int OleDrop([MarshalAs(UnmanagedType.Interface)] object pDataObj, int grfKeyState, POINTL pt, ref int pdwEffect);
        }

        /// <summary>
        /// Registers the drop target for the window, taking the window over from a target that was
        /// registered before; a failure is thrown.
        /// </summary>
        public static void RegisterDragDropEx(UIntPtr hWnd, IOleDropTarget target)
        {
            var result = NativeMethods.RegisterDragDrop(hWnd, target);
            if (result == DRAGDROP_E_ALREADYREGISTERED)
            {
                NativeMethods.RevokeDragDrop(hWnd);
                result = NativeMethods.RegisterDragDrop(hWnd, target);
            }

            Marshal.ThrowExceptionForHR(result);
        }

        public static class NativeMethods
        {
            [DllImport("ole32.dll")]
            public static extern int RegisterDragDrop(UIntPtr hWnd, IOleDropTarget target);

            [DllImport("ole32.dll")]
            public static extern int RevokeDragDrop(UIntPtr hWnd);

            [DllImport("user32.dll")]
            public static extern IntPtr GetForegroundWindow();
        }
    }
}
