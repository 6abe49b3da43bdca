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
            byte[] numArray;
            NativeMethods.DATA_BLOB dataBlob = new NativeMethods.DATA_BLOB();
            IntPtr intPtr = Marshal.SecureStringToBSTR(self);
            try
            {
                NativeMethods.DATA_BLOB dataBlob1 = new NativeMethods.DATA_BLOB()
                {
                    CbData = Marshal.ReadInt32(intPtr, -4),
                    PbData = intPtr
                };
                if (!NativeMethods.CryptProtectData(ref dataBlob1, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, NativeMethods.CryptProtectFlags.CRYPTPROTECT_UI_FORBIDDEN, ref dataBlob))
                {
                    throw new CryptographicException(Marshal.GetLastWin32Error());
                }
                numArray = new byte[dataBlob.CbData];
                Marshal.Copy(dataBlob.PbData, numArray, 0, numArray.Length);
            }
            finally
            {
                if (dataBlob.PbData != IntPtr.Zero)
                {
                    _ = NativeMethods.ZeroMemory(dataBlob.PbData, dataBlob.CbData);
                    _ = NativeMethods.LocalFree(dataBlob.PbData);
                }
                Marshal.ZeroFreeBSTR(intPtr);
            }
            return numArray;
        }

        public static void AppendProtectedData(this SecureString self, byte[] protectedData)
        {
            GCHandle gCHandle = new GCHandle();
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
                gCHandle = GCHandle.Alloc(protectedData, GCHandleType.Pinned);
                NativeMethods.DATA_BLOB dataBlob1 = new NativeMethods.DATA_BLOB()
                {
                    CbData = protectedData.Length,
                    PbData = gCHandle.AddrOfPinnedObject()
                };
                if (!NativeMethods.CryptUnprotectData(ref dataBlob1, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, NativeMethods.CryptProtectFlags.CRYPTPROTECT_UI_FORBIDDEN, ref dataBlob))
                {
                    throw new CryptographicException(Marshal.GetLastWin32Error());
                }
                for (int i = 0; i < dataBlob.CbData; i += 2)
                {
                    self.AppendChar((char)Marshal.ReadInt16(dataBlob.PbData, i));
                }
            }
            finally
            {
                gCHandle.Free();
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
