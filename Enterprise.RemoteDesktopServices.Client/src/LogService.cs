/*
 * A lazily created singleton that appends log lines to one file per process id and writes each
 * error to its own file, named by process id and tick count, both under the local application data
 * folder. Creating the instance first deletes .txt files older than ten days from both folders,
 * then makes sure the folders exist. IOExceptions during writes are swallowed, and a lock
 * serialises writes within the instance.
 */
using System;
using System.Globalization;
using System.IO;
using TalmeRo.Common;

namespace Enterprise.RemoteDesktopServices.Client
{
	public class LogService : ILogService
	{
		private static LogService instance;

		public static LogService Instance => instance ?? (instance = new LogService());

		public static readonly string LogsFolderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TalmeRo", "RemotePluginLogs");

		public static readonly string ErrorsFolderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TalmeRo", "RemotePluginErrors");

		private readonly object writeLock = new object();

		private LogService()
		{
			CleanUpOlderLogFiles(TimeSpan.FromDays(10.0));
			Directory.CreateDirectory(LogsFolderPath);
			Directory.CreateDirectory(ErrorsFolderPath);
		}

		public void Log(string message)
		{
			try
			{
				lock (this.writeLock)
				{
					// Each line holds a round-trip UTC timestamp, two tabs and the message, ending
					// in CRLF. For example, process 4242 appends to 4242.txt.
					File.AppendAllText(Path.Combine(LogsFolderPath, $"{GetCurrentProcessId()}.txt"), $"{DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)}\t\t{message}\r\n");
				}
			}
			catch (IOException)
			{
			}
		}

		public void Log(string message, Exception ex)
		{
			try
			{
				lock (this.writeLock)
				{
					// No line ending is added here, and the exception text follows the message
					// directly.
					File.AppendAllText(Path.Combine(ErrorsFolderPath, $"{GetCurrentProcessId()} - {DateTime.UtcNow.Ticks}.txt"), $"{DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)}\t\t{message}{(ex != null ? ex.ToString() : null)}");
				}
			}
			catch (IOException)
			{
			}
		}

		public static void CleanUpOlderLogFiles(TimeSpan retentionPeriod)
		{
			CleanUpOlderLogFilesCore(LogsFolderPath, retentionPeriod);
			CleanUpOlderLogFilesCore(ErrorsFolderPath, retentionPeriod);
		}

		private static void CleanUpOlderLogFilesCore(string directoryPath, TimeSpan retentionPeriod)
		{
			if (!Directory.Exists(directoryPath))
			{
				return;
			}
			string[] files = Directory.GetFiles(directoryPath, "*.txt");
			for (int i = 0; i < files.Length; i++)
			{
				string file = files[i];
				try
				{
					// With a 10-day retention, a file last written 11 days ago is deleted, while
					// one exactly 10 days old is kept because the test is strictly greater.
					if (DateTime.UtcNow - File.GetLastWriteTimeUtc(file) > retentionPeriod)
					{
						File.Delete(file);
					}
				}
				catch (Exception exception)
				{
					File.AppendAllText(Path.Combine(ErrorsFolderPath, $"{GetCurrentProcessId()} - {DateTime.UtcNow.Ticks}.txt"), $"{DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)}\t\tFailed to clean up log files older than {retentionPeriod.TotalDays} days.\r\n\r\n{(exception != null ? exception.ToString() : null)}");
				}
			}
		}

		public static int GetCurrentProcessId()
		{
			return System.Diagnostics.Process.GetCurrentProcess().Id;
		}
	}
}
