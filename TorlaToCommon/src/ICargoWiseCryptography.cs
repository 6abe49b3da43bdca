namespace TorlaToCommon
{
    /// <summary>
    /// Defines the CargoWise cryptography services.
    /// </summary>
    public interface ICargoWiseCryptography
    {
        /// <summary>
        /// Encrypts the text.
        /// </summary>
        /// <param name="textToEncrypt">The text to encrypt.</param>
        /// <returns>Encrypted text using CargoWise encryption digest.</returns>
        string Encrypt(string textToEncrypt);

        /// <summary>
        /// Decrypts the specified encrypted text.
        /// </summary>
        /// <param name="encryptedText">The encrypted text.</param>
        /// <returns>Decrypted text based on the encrypted text.</returns>
        string Decrypt(string encryptedText);
    }
}
