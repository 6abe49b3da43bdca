// Stand-in for the maker's framework (TalmeRo.IO): a file name safe on Windows, with each character
// that Windows forbids in a file name replaced.
using System.Linq;

namespace TalmeRo.IO
{
    public static class PathValidation
    {
        private const string InvalidCharacters = "<>:\"/\\|?*";

        public static string GetSafeFilename(string fileName, char replacement)
        {
            return new string(fileName.Select(c => c < ' ' || InvalidCharacters.IndexOf(c) >= 0 ? replacement : c).ToArray());
        }
    }
}
