/*
 * Stores and loads files whose contents are encrypted with Windows DPAPI in the current-user
 * scope, so only the same Windows user account can read them back. The write methods protect the
 * bytes first, create any missing parent folder, then overwrite the file. The read methods load
 * the whole file into memory and unprotect it in one call. Both sides pass no extra entropy, so
 * either read method can read data from either write method.
 */
namespace JALMERIX.OpenIDConnect.Login
{
    using System.IO;
    using System.Runtime.Versioning;
    using System.Security.Cryptography;
    using System.Threading.Tasks;

    public static class CryptProtectFile
    {
        /// <summary>
        /// 10485760 bytes is 10 × 1024 × 1024, the 10MB the messages name; it bounds plaintext on
        /// write and the file size on the asynchronous read only.
        /// </summary>
        public const int DATALIMIT = 10485760;

        [SupportedOSPlatform("windows")]
        public static byte[] DecryptAndRetrieveData(string path)
        {
            using var fileStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            var flen = fileStream.Length;
            // The int cast below needs this bound, because a MemoryStream cannot hold more than
            // int.MaxValue bytes.
            if (flen > int.MaxValue)
            {
                throw new IOException($"File to decrypt exceeds MemoryStream capacity. Length of File {fileStream.Length}. File {path}");
            }

            var len = (int)flen;
            // Sizing the stream to the file length lets GetBuffer hand over the copied bytes with
            // no resize.
            using var memoryBytes = new MemoryStream(len);
            fileStream.CopyTo(memoryBytes);

            return ProtectedData.Unprotect(memoryBytes.GetBuffer(), optionalEntropy: null, scope: DataProtectionScope.CurrentUser);
        }

        [SupportedOSPlatform("windows")]
        public static async Task<byte[]> DecryptAndRetrieveDataAsync(string path)
        {
            // Opening the file is synchronous, so it runs on the thread pool.
            using var fileStream = await Task.Run(() => new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read));
            var flen = fileStream.Length;
            if (flen > DATALIMIT)
            {
                throw new IOException($"File exceeds 10MB limit. Length of File {fileStream.Length}. File {path}");
            }

            var len = (int)flen;
            using var memoryBytes = new MemoryStream(len);
            await fileStream.CopyToAsync(memoryBytes);

            return ProtectedData.Unprotect(memoryBytes.GetBuffer(), optionalEntropy: null, scope: DataProtectionScope.CurrentUser);
        }

        [SupportedOSPlatform("windows")]
        public static void EncryptAndStoreData(string path, byte[]? data)
        {
            if (data != null && data.Length > DATALIMIT)
            {
                throw new IOException($"File exceeds 10MB limit. Length of File {data.Length}. File {path}");
            }

            // Protected before the file is opened, as opening it truncates the stored data.
            var bytes = ProtectedData.Protect(data, optionalEntropy: null, scope: DataProtectionScope.CurrentUser);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            using var fileStream = new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
            fileStream.Write(bytes, 0, bytes.Length);
        }

        [SupportedOSPlatform("windows")]
        public static async Task EncryptAndStoreDataAsync(string path, byte[]? data)
        {
            // With null data the lifted comparison is false, so null passes the check, as it does
            // in the synchronous version.
            if (data?.Length > DATALIMIT)
            {
                throw new IOException($"File exceeds 10MB limit. Length of File {data.Length}. File {path}");
            }

            var bytes = ProtectedData.Protect(data, optionalEntropy: null, scope: DataProtectionScope.CurrentUser);
            using var fileStream = await Task.Run(() =>
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                return new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
            });

            await fileStream.WriteAsync(bytes.AsMemory(0, bytes.Length));
        }
    }
}
