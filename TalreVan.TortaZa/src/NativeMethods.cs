/*
 * Windows interop declarations for user locale and geo lookups, for DPAPI protection and
 * unprotection of byte blobs, and for LocalFree. A managed ZeroMemory clears unmanaged memory.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace TalreVan.TortaZa
{
    internal static class NativeMethods
    {
        [Flags]
        internal enum CryptProtectFlags
        {
            /// <summary>
            /// With this flag DPAPI must not show any user interface during protect or unprotect.
            /// </summary>
            CRYPTPROTECT_UI_FORBIDDEN = 0x1
        }

        /// <summary>
        /// Sequential layout keeps the byte count before the pointer, matching the native blob
        /// structure that the DPAPI calls read and fill in.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct DATA_BLOB
        {
            public int CbData;
            public IntPtr PbData;
        }

        [DllImport("kernel32.dll")]
        internal static extern int GetUserGeoID(int geoClass);

        [DllImport("kernel32.dll")]
        internal static extern int GetUserDefaultLCID();

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        internal static extern int GetGeoInfo(int location, int geoType, StringBuilder lpGeoData, int cchData, int langId);

        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern bool CryptProtectData(ref DATA_BLOB pDataIn, IntPtr szDataDescr, IntPtr pOptionalEntropy, IntPtr pvReserved, IntPtr pPromptStruct, CryptProtectFlags dwFlags, ref DATA_BLOB pDataOut);

        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern bool CryptUnprotectData(ref DATA_BLOB pDataIn, IntPtr ppszDataDescr, IntPtr pOptionalEntropy, IntPtr pvReserved, IntPtr pPromptStruct, CryptProtectFlags dwFlags, ref DATA_BLOB pDataOut);

        /// <summary>
        /// DPAPI allocates the output blob's buffer, and that buffer is freed with LocalFree.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern IntPtr LocalFree(IntPtr hMem);

        // kernel32's ZeroMemory is a macro; this clears the block the same way and hands back its address.
        internal static IntPtr ZeroMemory(IntPtr destination, int length)
        {
            // Copies a freshly allocated, all-zero managed array of the same length over the
            // block. A length of 0 copies nothing, and a large length first allocates that many
            // managed bytes.
            Marshal.Copy(new byte[length], 0, destination, length);
            return destination;
        }
    }
}
