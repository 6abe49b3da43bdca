/*
 * Adapts CryptProtectFile to IFileEncrypt. Writes pass raw bytes through, and reads decode the
 * decrypted bytes as UTF-16 text using Encoding.Unicode.
 */
using System.Text;
using JALMERIX.OpenIDConnect.Login;

namespace TalreVan.GarleRia
{
    public class FileEncrypt : IFileEncrypt
    {
        public void EncryptAndStoreData(string path, byte[] data)
        {
            CryptProtectFile.EncryptAndStoreData(path, data);
        }

        public string DecryptAndRetrieveData(string path)
        {
            return Encoding.Unicode.GetString(CryptProtectFile.DecryptAndRetrieveData(path));
        }
    }
}
