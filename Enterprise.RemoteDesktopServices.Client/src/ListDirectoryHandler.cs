/*
 * Lists the subdirectories or files of several paths at once. One task starts per request, and
 * each result is then collected within that request's timeout, counted from a single shared start
 * time. Results come back ordered by descending timeout rather than in request order, and each
 * result is tagged with its path and mode. Failures that ListDirectoryResult recognises become
 * error results, a rejected path rethrows its ArgumentException, and any other failure propagates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Linq;
using System.Diagnostics;
using Enterprise.RemoteDesktopServices.MessageElements;

namespace Enterprise.RemoteDesktopServices.Client
{
	internal class ListDirectoryHandler : XmlMessageHandlerWithReturn<ListDirectoryRequest[], ListDirectoryResult[]>
	{
		private static readonly Regex systemSyntaxRegex = new Regex(@"^(\w):\\", RegexOptions.IgnoreCase | RegexOptions.Compiled);

		protected override ListDirectoryResult[] DoHandle(IEnterpriseChannel channel, ListDirectoryRequest[] requests)
		{
			var tasks = requests.Select(req => new
				{
					Request = req,
					Task = Task.Factory.StartNew(() => PerformSearch(req.path, req.mode))
				})
				.OrderByDescending(req => req.Request.timeoutMillis)
				.ToArray();

			var totalTime = Stopwatch.StartNew();
			var results = new List<ListDirectoryResult>(requests.Length);

			foreach (var task in tasks)
			{
				// We need to switch to however much time is left in the total allocation
				// otherwise, if the timeouts are set to 10s, 9s in a loop, 8s would take 19 seconds to fail.
				// instead, we need it to take 10s.
				long remainingTimeoutLong = task.Request.timeoutMillis - totalTime.ElapsedMilliseconds;
				// For example, with timeouts of 10000, 9000 and 8000 ms and a first wait of 10000
				// ms, the later requests get -1000 and -2000 and report Timeout at once unless
				// their tasks have already finished.
				int remainingTimeout = checked((int)remainingTimeoutLong);
				results.Add(ExtractResult(task.Request, task.Task, remainingTimeout));
			}

			return results.ToArray();
		}

		private ListDirectoryResult ExtractResult(ListDirectoryRequest request, Task<string[]> task, int remainingTimeout)
		{
			try
			{
				// A finished task is read even when its time has run out. An unfinished task with
				// a budget of zero or less times out without waiting.
				if (!task.IsCompleted && (remainingTimeout <= 0 || !task.Wait(remainingTimeout)))
				{
					return new ListDirectoryResult(request.path, request.mode, ListDirectoryError.Timeout);
				}

				return new ListDirectoryResult(request.path, request.mode, task.Result);
			}
			catch (AggregateException ex)
			{
				ListDirectoryError error = ListDirectoryResult.GetErrorFromException(ex.InnerException);

				if (error != ListDirectoryError.None)
				{
					return new ListDirectoryResult(request.path, request.mode, error);
				}

				else if (ex.InnerException is ArgumentException)
				{
					// Unwraps the ArgumentException from PerformSearch so callers see it rather
					// than the AggregateException.
					throw ex.InnerException;
				}

				else
				{
					throw;
				}
			}
		}

		private static string[] PerformSearch(string pathToSearch, SearchMode mode)
		{
			// A null or empty path lists drives. Any other path must begin with a word character,
			// a colon and a backslash, so C:\Temp passes while C:Temp, \\server\share and relative
			// paths throw.
			if (!string.IsNullOrEmpty(pathToSearch) && !IsFullyFormedLocalPath(pathToSearch))
			{
				throw new ArgumentException("Path must be a local path in the format C:\\\\path\\\\to\\\\thing not " + pathToSearch); // yes this has two backslashes, no it isn't a typo
			}

			if (string.IsNullOrEmpty(pathToSearch))
			{
				return mode == SearchMode.Directories
					? Directory.GetLogicalDrives()
					: new string[0];
			}
			else
			{
				return mode == SearchMode.Directories
					? Directory.GetDirectories(pathToSearch)
					: Directory.GetFiles(pathToSearch);
			}
		}

		private static bool IsFullyFormedLocalPath(string path)
		{
			return systemSyntaxRegex.IsMatch(path);
		}
	}
}
