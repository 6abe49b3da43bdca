// Stand-in for the maker's framework (TalmeRo.IO): the whole content of a stream as UTF-8 text.
using System.IO;
using System.Text;

namespace TalmeRo.IO
{
    public static class StreamExtensions
    {
        public static string WriteToString(this Stream stream)
        {
            if (stream.CanSeek)
                stream.Position = 0;

            using (var reader = new StreamReader(stream, Encoding.UTF8, true, 4096, leaveOpen: true))
                return reader.ReadToEnd();
        }
    }
}
