/*
 * Keeps one shared, process-wide record of connection activity: a newest-first log capped at 50
 * lines and a per-host cache of trace routes. Writers call Log, which timestamps each message, may
 * echo it to the console, and raises PropertyChanged for LogText so bound views refresh. ClearLog
 * empties both stores.
 */
using TalreVan.Common;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Globalization;

namespace TalreVan.TortaZa;

public class ConnectionInfo : INotifyPropertyChanged
{
    public static ConnectionInfo Instance => instance;
    /// <summary>
    /// Created once when the class is first used; the private constructor means Instance is the
    /// only object.
    /// </summary>
    private static readonly ConnectionInfo instance = new();

    private readonly LinkedList<string> log = new();
    private readonly ConcurrentDictionary<string, TraceRoute> traceroutes = [];

    private ConnectionInfo() { }

    /// <summary>
    /// Any casing of "true" counts, so "TRUE" enables console echo; unset or any other value does
    /// not.
    /// </summary>
    private static bool CommandLineMode =>
        string.Equals(Environment.GetEnvironmentVariable("ExecutingCommandLine"), "true", StringComparison.OrdinalIgnoreCase);


    public void Log(string message)
    {
        lock (log)
        {
            // The offset is built by hand because TimeSpan's hh format drops the sign: a local
            // offset of -05:00 becomes "UTC-05:00", +01:00 becomes "UTC+01:00".
            TimeSpan utcOffset = TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow);
            string offsetSign = utcOffset < TimeSpan.Zero ? "-" : "+";
            string formattedOffset = "UTC" + offsetSign + utcOffset.ToString(@"hh\:mm", CultureInfo.InvariantCulture);
            string logMessage = string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss} {1}: {2}", DateTime.Now,
                formattedOffset, message);

            // Newest entry goes first; once a 51st arrives, the oldest at the tail is removed, so
            // at most 50 remain.
            log.AddFirst(logMessage);
            if (log.Count > 50) log.RemoveLast();

            if (CommandLineMode) Console.WriteLine("Connection info: " + message);

            OnPropertyChanged(nameof(LogText));
        }
    }

    public TraceRoute GetTraceRoute(string hostName)
    {

        // The first result per host name is cached, including a failure, so later calls reuse it
        // until ClearLog.
        return traceroutes.GetOrAdd(hostName, (string hostname) =>
        {
            try
            {
                return TraceRoute.GetTraceRoute(hostname);
            }
            catch (Exception ex)
            {
                // A failed lookup is kept as a TraceRoute whose Hostname holds the error text
                // rather than throwing to the caller.
                var error = "Failed to ping " + hostname + ": " + ex.ToString();
                return new() { Hostname = error };
            }
        });
    }

    public string LogText
    {
        get
        {
            lock (log)
            {
                // Entries are joined with CRLF in stored order, so the newest line appears first.
                return string.Join("\r\n", log);
            }
        }
    }

    public void ClearLog()
    {
        lock (traceroutes)
        {
            traceroutes.Clear();
        }
        lock (log)
        {
            log.Clear();
            OnPropertyChanged(nameof(LogText));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
