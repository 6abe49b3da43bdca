using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace TorlaToCommon
{
    /// <summary>
    /// A CargoWise cryptography service used for encrypting passwords that can later be used for entry into CargoWise application.
    /// </summary>
    public class CargoWiseCryptography : ICargoWiseCryptography
    {
        byte[] cargoWiseIV;

        private readonly byte[] key;

        /// <summary>
        /// Creates a new instance of the <see cref="CargoWiseCryptography"/>.
        /// </summary>
        /// <param name="key">The key used in encryption.</param>
        /// <param name="initialisationVector">The initialisation vector that is used to generate logic for <see cref="cargoWiseIV"/>.</param>
        /// <param name="cargoWiseIv">Immediate value that is used to set the <see cref="cargoWiseIV"/>.</param>
        public CargoWiseCryptography(byte[] key, Guid? initialisationVector = null, byte[] cargoWiseIv = null)
        {
            if (key == null)
            {
                throw new ArgumentNullException(nameof(key));
            }

            if (key.Length != 16 && key.Length != 24 && key.Length != 32)
            {
                throw new ArgumentException("Key must be 16, 24, or 32 bytes for AES encryption.", nameof(key));
            }

            this.key = (byte[])key.Clone();

            if (cargoWiseIv != null) // set the value for CargoWise IV
            {
                cargoWiseIV = cargoWiseIv;
            }
            else if (initialisationVector.HasValue) // extract the value for CargoWise IV
            {
                ExtractIV(initialisationVector.Value);
            }
            else
            {
                throw new ArgumentException("Either initialisationVector or cargoWiseIv must be provided.");
            }
        }

        /// <summary>
        /// Returns an instance of <see cref="CargoWiseCryptography"/> with a standard
        /// IV values used in the constructor.
        /// </summary>
        /// <param name="key">The encryption key used for the new instance.</param>
        /// <returns>A new instance of <see cref="CargoWiseCryptography"/>.</returns>
        public static CargoWiseCryptography NewWithStandardInitialisationVector(byte[] key)
        {
            return new CargoWiseCryptography(key, initialisationVector: new Guid("878D7ACA-FFC3-49FC-9710-969CA0C0F2AC"));
        }

        /// <summary>
        /// Encrypts the text.
        /// </summary>
        /// <param name="textToEncrypt">The text to encrypt.</param>
        /// <returns>A base 64 string of the encrypted text.</returns>
        public string Encrypt(string textToEncrypt)
        {
            return Convert.ToBase64String(
                Encrypt(Encoding.Unicode // CargoWise expects unicode encoding of the string to be the raw byte representation
                    .GetBytes(textToEncrypt),
                    cargoWiseIV));
        }

        /// <summary>
        /// Encrypts the byte content using encryption key and a key for IV.
        /// </summary>
        /// <param name="dataToEncrypt">Set of bytes to encrypt.</param>
        /// <param name="cargoWiseIv">Encryption source IV.</param>
        /// <returns>Encrypted reprsentation of content into <see cref="byte"/> set of values.</returns>
        private byte[] Encrypt(byte[] dataToEncrypt, byte[] cargoWiseIv)
        {
            return Encrypt(key, cargoWiseIv, dataToEncrypt);
        }

        /// <summary>
        /// Encrypts the specified <paramref name="dataToEncrypt"/>.
        /// </summary>
        /// <param name="key">The key representing the key.</param>
        /// <param name="cargoWiseIv">The IV array that is used additional encryption.</param>
        /// <param name="dataToEncrypt">The data that is to be encrypted.</param>
        /// <returns>An array representing the the encrypted form of the <paramref name="dataToEncrypt"/>.</returns>
        private static byte[] Encrypt(byte[] key, byte[] cargoWiseIv, byte[] dataToEncrypt)
        {
            using (var rijndael = new RijndaelManaged())
            {
                var encryptor = rijndael.CreateEncryptor(key, cargoWiseIv);

                using (var msEncrypt = new MemoryStream())
                {
                    using (var csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                    {
                        csEncrypt.Write(dataToEncrypt, 0, dataToEncrypt.Length);
                        csEncrypt.FlushFinalBlock();
                        return msEncrypt.ToArray();
                    }
                }
            }
        }

        /// <summary>
        /// Decrypts the specified encrypted text.
        /// </summary>
        /// <param name="encryptedText">The encrypted text.</param>
        /// <returns>Decrypted text based on the encrypted text.</returns>
        public string Decrypt(string encryptedText)
        {
            return Decrypt(key, cargoWiseIV, encryptedText);
        }

        /// <summary>
        /// Decrypts the specified encrypted data using the binary key and IV.
        /// </summary>
        /// <param name="key">The encryption key.</param>
        /// <param name="cargoWiseIv">The IV.</param>
        /// <param name="encryptedData">The encrypted data.</param>
        /// <param name="decryptedData">The decrypted data.</param>
        /// <returns>The length of the decrypted data.</returns>
        private static int Decrypt(byte[] key, byte[] cargoWiseIv, byte[] encryptedData, out byte[] decryptedData)
        {
            decryptedData = null;

            if (encryptedData == null || encryptedData.Length == 0)
            {
                return 0;
            }

            using (var aes = Aes.Create())
            {
                var decryptor = aes.CreateDecryptor(key, cargoWiseIv);

                using (var msDecrypt = new MemoryStream(encryptedData.Length))
                {
                    using (var csDecrypt = new MemoryStream(encryptedData))
                    {
                        using (var cs = new CryptoStream(csDecrypt, decryptor, CryptoStreamMode.Read))
                        {
                            cs.CopyTo(msDecrypt);

                            if (msDecrypt.Length == msDecrypt.GetBuffer().Length)
                            {
                                decryptedData = msDecrypt.GetBuffer();
                            }
                            else
                            {
                                decryptedData = msDecrypt.ToArray();
                            }

                            // in attempt to gracefully finish this
                            try
                            {
                                cs.Clear();
                                cs.Dispose();
                            }
                            catch (IndexOutOfRangeException)
                            {
                                // thrown on some environments when the underlying stream is empty
                            }
                        }
                    }
                }
            }

            return decryptedData?.Length ?? 0;
        }

        /// <summary>
        /// Decrypts (using the binary cargoWiseKey and cargoWiseIv) a base 64 string representing the password.
        /// </summary>
        /// <param name="key">The encryption cargoWiseKey.</param>
        /// <param name="cargoWiseIv">The cargoWiseIv.</param>
        /// <param name="encryptedPassword">The encrypted password.</param>
        /// <returns>The decrypted CargoWise encrypted string.</returns>
        private static string Decrypt(byte[] key, byte[] cargoWiseIv, string encryptedPassword)
        {
            var decryptedPassword = string.Empty;

            if (!string.IsNullOrEmpty(encryptedPassword))
            {
                var encryptedData = Convert.FromBase64String(encryptedPassword);
                var decryptedDataSize = Decrypt(key, cargoWiseIv, encryptedData, out var decryptedData);

                decryptedPassword = Encoding.Unicode.GetString(decryptedData, 0, decryptedDataSize);
            }

            return decryptedPassword;
        }

        /// <summary>
        /// Extracts the cargoWiseIv from a <see cref="Guid"/> type and stores in program variable <see cref="cargoWiseIV"/>.
        /// </summary>
        /// <param name="iVPK">The value of the IV Primary Key that is represented as as <see cref="Guid"/>, from which the slice will be extracted and converted into a cargoWiseIv to set the cargoWiseIv.</param>
        private void ExtractIV(Guid iVPK)
        {
            var tmp = iVPK.ToString("N", CultureInfo.InvariantCulture).ToLower().Substring(5, 16);
            cargoWiseIV = Encoding.ASCII.GetBytes(tmp);
        }
    }
}
