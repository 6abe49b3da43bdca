/*
 * Asks for a directory listing of a path in a given SearchMode, with the timeout stored as whole
 * milliseconds.
 */
using System;
using System.Xml.Serialization;

namespace Enterprise.RemoteDesktopServices.MessageElements
{
	[XmlSerializerAssembly("Enterprise.RemoteDesktopServices.Shared.XmlSerializers")]
	public class ListDirectoryRequest
	{
		public string path;
		public SearchMode mode;
		public int timeoutMillis;

		/// <summary>
		///  This is used by the serialiser and can't be removed
		/// </summary>
		[Obsolete("This is for the serialiser")]
		public ListDirectoryRequest()
		{
		}

		public ListDirectoryRequest(string path, SearchMode mode, TimeSpan timeout)
		{
			this.path = path;
			this.mode = mode;
			// The cast truncates, so 1.9 ms becomes 1, and a timeout above int.MaxValue
			// milliseconds, about 24.8 days, throws OverflowException.
			this.timeoutMillis = checked((int)timeout.TotalMilliseconds);
		}
	}
}
