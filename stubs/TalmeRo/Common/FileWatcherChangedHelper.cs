// Stand-in for the maker's framework (TalmeRo.Common): filters a file watcher's events down to real
// edits of one file (editors also raise events for attribute changes, reads and save-by-rename).
using System;
using System.IO;

namespace TalmeRo.Common
{
    public static class FileWatcherChangedHelper
    {
        public static bool IsFileReallyChanged(string filePath, string changedPath, DateTime lastWriteTime, WatcherChangeTypes changeType)
        {
            if ((changeType & (WatcherChangeTypes.Changed | WatcherChangeTypes.Renamed)) == 0
                || !string.Equals(Path.GetFullPath(filePath), Path.GetFullPath(changedPath), StringComparison.OrdinalIgnoreCase)
                || !File.Exists(filePath))
                return false;

            return File.GetLastWriteTime(filePath) != lastWriteTime;
        }
    }
}
