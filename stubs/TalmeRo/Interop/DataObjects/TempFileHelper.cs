// Stand-in for the maker's framework (TalmeRo.Interop.DataObjects): a temp path that keeps a file's
// own name (after the last \ or /, as a Windows sender writes it), inside a new folder of eight hex digits under the temp directory.
using System;
using System.IO;

namespace TalmeRo.Interop.DataObjects
{
    public static class TempFileHelper
    {
        public static string GetTempFile(string fileName)
        {
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, fileName.Substring(fileName.LastIndexOfAny(new[] { '\\', '/' }) + 1));
        }
    }
}
