namespace TalreVan.GarleRia
{
    /// <summary>
    /// Stores data in a file encrypted for the current user and reads it back as text.
    /// </summary>
    public interface IFileEncrypt
    {
        void EncryptAndStoreData(string path, byte[] data);
        string DecryptAndRetrieveData(string path);
    }
}
