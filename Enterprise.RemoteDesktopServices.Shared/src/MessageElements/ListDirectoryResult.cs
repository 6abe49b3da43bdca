/*
 * Reports a directory listing or an error for the requested path and mode. The public constructors
 * take either a result array, which sets error to None, or an error, which leaves result null.
 * GetErrorFromException turns a caught exception into that error code.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace Enterprise.RemoteDesktopServices.MessageElements
{
	[XmlSerializerAssembly("Enterprise.RemoteDesktopServices.Shared.XmlSerializers")]
	public class ListDirectoryResult
	{
		public string path;
		public SearchMode mode;
		public string[] result;
		public ListDirectoryError error;

		/// <summary>
		///  This is used by the serialiser and can't be removed
		/// </summary>
		[Obsolete("This is for the serialiser")]
		public ListDirectoryResult()
		{
		}

		ListDirectoryResult(string path, SearchMode mode, string[] result, ListDirectoryError error)
		{
			this.path = path;
			this.mode = mode;
			this.result = result;
			this.error = error;
		}

		public ListDirectoryResult(string path, SearchMode mode, ListDirectoryError error)
			: this(path, mode, null, error)
		{
		}

		public ListDirectoryResult(string path, SearchMode mode, string[] result)
			: this(path, mode, result, ListDirectoryError.None)
		{
		}

		/// <summary>
		/// DirectoryNotFoundException derives from IOException, so it must be tested before the
		/// IOException branch; exceptions outside these three types map to None.
		/// </summary>
		public static ListDirectoryError GetErrorFromException(Exception ex)
		{
			if (ex is UnauthorizedAccessException)
			{
				return ListDirectoryError.UnauthorisedAccess;
			}
			else if (ex is DirectoryNotFoundException)
			{
				return ListDirectoryError.DirectoryNotFound;
			}
			else if (ex is IOException)
			{
				return ListDirectoryError.UnkownIOException;
			}

			return ListDirectoryError.None;
		}
	}
}
