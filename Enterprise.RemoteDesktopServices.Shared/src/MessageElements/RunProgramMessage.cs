/*
 * Carries a program path and its argument string, and parses timeout strings for a run.
 */
using System;
using System.Xml.Serialization;

namespace Enterprise.RemoteDesktopServices.MessageElements
{
	[XmlSerializerAssembly("Enterprise.RemoteDesktopServices.Shared.XmlSerializers")]
	public class RunProgramMessage
	{
		public string filepath;
		public string arguments;
		public const string StandardTimeSpanFormat = "c";
		public const int DefaultTimeoutInMinutes = 240;

		public RunProgramMessage()
		{
		}

		public RunProgramMessage(string filepath, string arguments)
		{
			this.filepath = filepath;
			this.arguments = arguments;
		}

		/// <summary>
		/// Blank input gives 240 minutes. Otherwise the culture-invariant "c" format is required,
		/// for example "01:30:00" for 90 minutes, and anything else throws InvalidCastException.
		/// </summary>
		public static TimeSpan GetTimeOutOrDefault(string timeOutAsString)
		{
			if (string.IsNullOrWhiteSpace(timeOutAsString))
				return TimeSpan.FromMinutes(DefaultTimeoutInMinutes);

			if (TimeSpan.TryParseExact(timeOutAsString, StandardTimeSpanFormat, null, out TimeSpan result))
				return result;

			throw new InvalidCastException("Failed to parse [timeOut] value to TimeSpan: " + (timeOutAsString ?? "<null>"));
		}
	}
}
