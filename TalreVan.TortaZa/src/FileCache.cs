using TalreVan.Common;
using System.Collections.Concurrent;
using System.ServiceModel;
using System.ServiceModel.Security;

namespace TalreVan.TortaZa;

public class FileCache(Environment.SpecialFolder cacheLocation = Environment.SpecialFolder.ApplicationData)
{
    private static readonly HttpClient httpClient = new();
    private static readonly ConcurrentDictionary<string, object> fileLocks = new ConcurrentDictionary<string, object>();

    public string SaveLocalFile(Func<Stream> source, string startMenuGroup, string subDirectoryName, string fileName)
    {
        if (source == null) throw new ArgumentNullException("source");

        var localFilePath = GetLocalFilePath(startMenuGroup, subDirectoryName, fileName);

        try
        {
            using (var downloadedFile = source())
            {
                Directory.CreateDirectory(Path.GetDirectoryName(localFilePath)!);
                // Copied beside the cached file first, so a failed download leaves the cached one whole.
                using (var localFile = File.Create(localFilePath + ".tmp"))
                {
                    downloadedFile.CopyTo(localFile);
                }
                File.Move(localFilePath + ".tmp", localFilePath, overwrite: true);
            }
        }
        catch (MessageSecurityException)
        {
            // WEB-94299 - we want this to bubble up so that the app can close and prevent infinite loops
            throw; 
        }
        catch (Exception ex)
        {
            // If we can't download - fall back to using local file.
            if (!ShouldHandle(ex) || !File.Exists(localFilePath))
                throw;
        }

        return localFilePath;
    }

    private static bool ShouldHandle(Exception ex)
    {
        return ex is CommunicationException or System.Net.WebException or System.Net.Http.HttpRequestException or IOException or TimeoutException;
            
    }


    public string SaveLocalFile(string url, string startMenuGroup, string subDirectoryName, string fileExtension)
    {
        if (url == null) throw new ArgumentNullException("url");

        if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.IsFile)
        {
            return SaveLocalFile(() => File.OpenRead(uri.LocalPath), startMenuGroup, subDirectoryName, UrlToFileName(url, fileExtension));
        }
        else if (File.Exists(url))
        {
            return SaveLocalFile(() => File.OpenRead(url), startMenuGroup, subDirectoryName, UrlToFileName(url, fileExtension));
        }
        else
        {            
            return SaveLocalFile(() =>  httpClient.GetStreamAsync(url).GetAwaiter().GetResult(), startMenuGroup, subDirectoryName,
                UrlToFileName(url, fileExtension));
        }
    }

    /// <summary>
    /// Helper method that tries to return fresh data and will cache the result in the specified location.
    /// If it fails to fetch fresh data and the file was cached, the cached data is used instead.
    /// 
    /// Hides much of the necessary complexity in managing files safely.
    /// </summary>
    /// <typeparam name="T">The output type</typeparam>
    /// <param name="startMenuGroup">the group that names the cache root directory</param>
    /// <param name="subDirectoryName">the optional sub-directory for the file</param>
    /// <param name="fileName">the file name</param>
    /// <param name="action">the action that returns the data</param>
    /// <param name="writeToStream">writes the output of action to a stream</param>
    /// <param name="readFromStream">Reads a cached version of the output from a stream</param>
    public T UseCache<T>(string startMenuGroup, string subDirectoryName, string fileName, Func<T> action,
        Action<T, Stream> writeToStream, Func<Stream, T> readFromStream)
    {
        if (action == null) throw new ArgumentNullException("action");
        if (writeToStream == null) throw new ArgumentNullException("writeToStream");
        if (readFromStream == null) throw new ArgumentNullException("readFromStream");

        var localFilePath = GetLocalFilePath(startMenuGroup, subDirectoryName, fileName);

        try
        {
            // Attempt to get fresh data
            var result = action();

            SaveToCache(localFilePath, result, writeToStream);
            return result;
        }
        catch (Exception ex) when (WellKnownErrorMessages.IsKnownMessageSecurityException(ex)) // WEB-72398 - catch specifically for wcf session expiry
        {
            // For session expiry, rethrow the exception from here to do a lot cleaner exception handling higher up
            throw;
        }
        catch (Exception ex)
        {
            // The application needs these to do some logic based on what stage of launching it is at. Otherwise treat them like normal exceptions.
            if (ex is CommunicationException or TimeoutException or HttpRequestException)
            {
                try
                {
                    if (File.Exists(localFilePath))
                    {
                        var lockObj = GetFileLock(localFilePath);
                        AcquireLock(lockObj, localFilePath);
                        try
                        {
                            using var stream = new FileStream(localFilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                            try
                            {
                                var cachedResult = readFromStream(stream); // If there is an error reading the cache, delete it

                                ConnectionInfo.Instance.Log("File cached used for " + fileName);

                                return cachedResult;
                            }
                            catch (Exception cacheEx) when (cacheEx is InvalidCacheException or System.Text.Json.JsonException)
                            {
                                ConnectionInfo.Instance.Log("File cache " + fileName + " cannot be read. Deleting Cache.");

                                throw;
                            }
                        }
                        finally
                        {
                            Monitor.Exit(lockObj);
                        }
                    }
                }
                catch (Exception cleanupEx) when (cleanupEx is InvalidCacheException or System.Text.Json.JsonException)
                {
                    // Cleanup the file as it is corrupt.
                    File.Delete(localFilePath);
                    throw ex; // rethrow the original issue that prevented this being reached as a cache exception.
                }
                catch (IOException)
                {
                    throw ex;
                }

                // rethrow otherwise
                throw;
            }
            // rethrow
            throw;
        }
    }
    
    private static void SaveToCache<T>(string localFilePath, T result, Action<T, Stream> writeToStream)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(localFilePath)!);
            using var stream = File.Create(localFilePath);
            writeToStream(result, stream);
        }
#pragma warning disable S2737
        catch (IOException) { }
#pragma warning restore S2737
    }

    public string GetLocalFilePath(string startMenuGroup, string subDirectoryName, string fileName)
    {
        var root = GetRootDirectory(startMenuGroup);
        return string.IsNullOrEmpty(subDirectoryName)
            ? Path.Combine(root, fileName)
            : Path.Combine(root, subDirectoryName, fileName);
    }

    // this stores the files under the cache location (ApplicationData by default), so it is user-specific.
    public string GetRootDirectory(string startMenuGroup) => Path.Combine(
        Environment.GetFolderPath(cacheLocation),
        "LanleTix Global",
        startMenuGroup);

    internal static string UrlToFileName(string url, string fileExtension)
    {
        string fileName = url;
        foreach (var c in Path.GetInvalidFileNameChars())
        {
            fileName = fileName.Replace(c, '_');
        }

        if (!Path.GetExtension(fileName).Equals(fileExtension, StringComparison.OrdinalIgnoreCase))
        {
            fileName += fileExtension;
        }

        return fileName;
    }

    public static void WriteStringToStream(string value, Stream stream)
    {
        using var writer = new StreamWriter(stream);
        writer.Write(value);
    }

    public static string ReadStringFromStream(Stream stream)
    {
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    private static object GetFileLock(string filePath)
    {
        return fileLocks.GetOrAdd(filePath, new object());
    }

    private static void AcquireLock(object lockObj, string filePath)
    {
        while (!Monitor.TryEnter(lockObj))
        {
            ConnectionInfo.Instance.Log($"Thread {Environment.CurrentManagedThreadId} is waiting to acquire the lock for file cache: {filePath}");
            Thread.Sleep(50); // Small delay to check again
        }
    }
}
