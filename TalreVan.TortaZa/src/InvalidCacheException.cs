/*
 * Marks unreadable cache contents; FileCache.UseCache deletes the cached file when reading throws
 * it.
 */
namespace TalreVan.TortaZa;

[Serializable]
public class InvalidCacheException : Exception
{
    public InvalidCacheException(string message) : base(message) { }
    public InvalidCacheException(string message, Exception innerException) : base(message, innerException) { }

    public InvalidCacheException()
    {
    }
}
