using System;
using System.IO;

namespace Enterprise.RemoteDesktopServices
{
	public static class StreamExtensions
	{
		/// <summary>
		/// Reads the 16 bytes of a Guid as Guid.ToByteArray writes them (the callback id that
		/// MessageChannel puts after the message type).
		/// </summary>
		public static Guid ReadGuid(this Stream stream)
		{
			var bytes = new byte[16];
			var read = 0;
			while (read < bytes.Length)
			{
				var count = stream.Read(bytes, read, bytes.Length - read);
				if (count == 0)
					throw new EndOfStreamException();
				read += count;
			}

			return new Guid(bytes);
		}
	}
}
