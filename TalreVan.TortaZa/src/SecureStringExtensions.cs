/*
 * Moves secret text between SecureString and DPAPI-protected bytes for the current user, and also
 * exports it as plain text. GetProtectedData encrypts the UTF-16 contents, and AppendProtectedData
 * decrypts such bytes back onto a SecureString. In both, each unmanaged buffer is zeroed before it
 * is freed.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;

namespace TalreVan.TortaZa
{
    public static class SecureStringExtensions
    {
        public static byte[] GetProtectedData(this SecureString self)
        {
            byte[] protectedData;
            NativeMethods.DATA_BLOB dataBlob = new NativeMethods.DATA_BLOB();
            IntPtr bstr = Marshal.SecureStringToBSTR(self);
            try
            {
                // The four bytes before a BSTR pointer hold its length in bytes, not characters,
                // so "abc" gives 6.
                NativeMethods.DATA_BLOB inputBlob = new NativeMethods.DATA_BLOB()
                {
                    CbData = Marshal.ReadInt32(bstr, -4),
                    PbData = bstr
                };
                // No entropy and no prompt, with UI forbidden, so the call fails instead of
                // showing UI; without the local-machine flag the blob is bound to the current
                // user.
                if (!NativeMethods.CryptProtectData(ref inputBlob, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, NativeMethods.CryptProtectFlags.CRYPTPROTECT_UI_FORBIDDEN, ref dataBlob))
                {
                    throw new CryptographicException(Marshal.GetLastWin32Error());
                }
                // DPAPI allocates the output buffer; its bytes are copied into a managed array
                // before the buffer is wiped and released with LocalFree.
                protectedData = new byte[dataBlob.CbData];
                Marshal.Copy(dataBlob.PbData, protectedData, 0, protectedData.Length);
            }
            finally
            {
                if (dataBlob.PbData != IntPtr.Zero)
                {
                    _ = NativeMethods.ZeroMemory(dataBlob.PbData, dataBlob.CbData);
                    _ = NativeMethods.LocalFree(dataBlob.PbData);
                }
                Marshal.ZeroFreeBSTR(bstr);
            }
            return protectedData;
        }

        /// <summary>
        /// Appends to the existing contents rather than replacing them; the bytes must come from
        /// DPAPI under the same user, e.g. from GetProtectedData.
        /// </summary>
        public static void AppendProtectedData(this SecureString self, byte[] protectedData)
        {
            GCHandle pinnedHandle = new GCHandle();
            NativeMethods.DATA_BLOB dataBlob = new NativeMethods.DATA_BLOB();
            RuntimeHelpers.PrepareConstrainedRegions();
            if (protectedData == null)
            {
                throw new ArgumentNullException("protectedData");
            }
            if (self == null)
            {
                throw new ArgumentNullException("self");
            }
            try
            {
                // Pinning keeps the array at a fixed address while native code reads it.
                pinnedHandle = GCHandle.Alloc(protectedData, GCHandleType.Pinned);
                NativeMethods.DATA_BLOB inputBlob = new NativeMethods.DATA_BLOB()
                {
                    CbData = protectedData.Length,
                    PbData = pinnedHandle.AddrOfPinnedObject()
                };
                if (!NativeMethods.CryptUnprotectData(ref inputBlob, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, NativeMethods.CryptProtectFlags.CRYPTPROTECT_UI_FORBIDDEN, ref dataBlob))
                {
                    throw new CryptographicException(Marshal.GetLastWin32Error());
                }
                // Reads the plaintext as UTF-16 units, two bytes at a time: 6 bytes yield 3
                // characters from offsets 0, 2 and 4.
                for (int i = 0; i < dataBlob.CbData; i += 2)
                {
                    self.AppendChar((char)Marshal.ReadInt16(dataBlob.PbData, i));
                }
            }
            finally
            {
                pinnedHandle.Free();
                if (dataBlob.PbData != IntPtr.Zero)
                {
                    _ = NativeMethods.ZeroMemory(dataBlob.PbData, dataBlob.CbData);
                    _ = NativeMethods.LocalFree(dataBlob.PbData);
                }
            }
        }

        /// <summary>
        /// Returns unsecured plain text from this SecureString.
        /// This extends the functionality of the existing SecureString class.
        /// </summary>
        /// <param name="self"></param>
        /// <returns>An unsecured plain text System.String of this SecureString.</returns>
        /// <exception cref="System.ArgumentNullException">Thrown when SecureString is null.</exception>
        public static string ConvertToUnsecureString(this SecureString self)
        {
            _ = self ?? throw new ArgumentNullException(nameof(self));
            IntPtr unsecureStringPointer = IntPtr.Zero;
            try
            {
                // Copies into an unmanaged buffer that is zeroed and freed in finally; the
                // returned string stays in managed memory until collected.
                unsecureStringPointer = Marshal.SecureStringToGlobalAllocUnicode(self);
                return Marshal.PtrToStringUni(unsecureStringPointer);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(unsecureStringPointer);
            }
        }
    }
}
