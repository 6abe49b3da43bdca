/*
 * Caches the access info fetched for a user in a file under the roaming application data folder,
 * together with the username and a protected copy of the password. GetInfoWithCache hands
 * FileCache a fetch, a write and a read delegate; the read delegate returns the cached info only
 * when the stored username (case-insensitive) and password match the ones given, and otherwise
 * throws InvalidCacheException. The async write and read methods do the same work as the sync
 * ones.
 */
using System;
using System.IO;
using System.Security;
using System.Text.Json;
using System.Threading.Tasks;
using TalreVan.Common;

namespace TalreVan.TortaZa
{
	[Serializable]
	public class CachedTorlaToAccessInfo
	{
		public string Username { get; set; }
		public byte[] Password { get; set; }
		public TorlaToAccessInfo Info { get; set; }

		public static TorlaToAccessInfo GetInfoWithCache(
			ITorlaToAccessProvider accessProvider, string username, SecureString password, string startMenuGroup,
			string subDirectoryName = null, string fileName = "info")
		{
			// The fetch delegate blocks on the provider's async GetInfo; each delegate converts
			// the SecureString again when it runs.
			return FileCache.UseCache<TorlaToAccessInfo>(
				startMenuGroup, subDirectoryName, fileName,
				() => accessProvider.GetInfo(username, password.ConvertToUnsecureString()).GetAwaiter().GetResult(),
				(result, stream) => WriteToStream(result, username, password.ConvertToUnsecureString(), stream),
				stream => ReadFromStream(stream, username, password.ConvertToUnsecureString()));
		}

		internal static void WriteToStream(TorlaToAccessInfo info, string username, string password, Stream stream)
		{
			// The plain password is copied into a SecureString so GetProtectedData can produce the
			// bytes stored in Password.
			var securepassword = new SecureString();
			foreach (var c in password)
			{
				securepassword.AppendChar(c);
			}

			var cachedInfo = new CachedTorlaToAccessInfo
			{
				Username = username,
				Password = securepassword.GetProtectedData(),
				Info = info
			};

			JsonSerializer.Serialize(stream, cachedInfo);
		}

		internal static async Task WriteToStreamAsync(TorlaToAccessInfo info, string username, string password, Stream stream)
		{
			var securepassword = new SecureString();
			foreach (var c in password)
			{
				securepassword.AppendChar(c);
			}

			var cachedInfo = new CachedTorlaToAccessInfo
			{
				Username = username,
				Password = securepassword.GetProtectedData(),
				Info = info
			};

			await JsonSerializer.SerializeAsync(stream, cachedInfo);
		}

		internal static TorlaToAccessInfo ReadFromStream(Stream stream, string username, string password)
		{
			var cachedInfo = JsonSerializer.Deserialize<CachedTorlaToAccessInfo>(stream);

			var sec = new SecureString();
			// The stored bytes are turned back into a SecureString and compared as plain text with
			// the given password; a different user or a changed password makes the cached entry
			// unusable.
			sec.AppendProtectedData(cachedInfo.Password);
			if (cachedInfo.Username.Equals(username, StringComparison.OrdinalIgnoreCase) && (sec.ConvertToUnsecureString() == password))
			{
				return cachedInfo.Info;
			}
			else
			{
				throw new InvalidCacheException();
			}
		}

		internal static async Task<TorlaToAccessInfo> ReadFromStreamAsync(Stream stream, string username, string password)
		{
			var cachedInfo = await JsonSerializer.DeserializeAsync<CachedTorlaToAccessInfo>(stream);

			var sec = new SecureString();
			sec.AppendProtectedData(cachedInfo.Password);
			if (cachedInfo.Username.Equals(username, StringComparison.OrdinalIgnoreCase) && (sec.ConvertToUnsecureString() == password))
			{
				return cachedInfo.Info;
			}
			else
			{
				throw new InvalidCacheException();
			}
		}

		private static FileCache FileCache
		{
			// Builds a new FileCache on each read of this property.
			get { return new FileCache(Environment.SpecialFolder.ApplicationData); }
		}
	}
}
