// Part of the remote-desktop client stand-in (RdpClientHost): the line format of its frames.
using System;
using System.Text;

namespace RdpClientHost
{
    /// <summary>
    /// One frame as one line: its four-letter code, a space and the Base64 of the bytes after the
    /// code (nothing after the code when there are none), e.g. "SMLR" or "RTRN 3q2+7w...".
    /// </summary>
    public static class FrameLine
    {
        public static string Format(byte[] frame)
        {
            string code = Encoding.ASCII.GetString(frame, 0, 4);
            return frame.Length == 4 ? code : code + " " + Convert.ToBase64String(frame, 4, frame.Length - 4);
        }

        public static byte[] Parse(string line)
        {
            byte[] code = Encoding.ASCII.GetBytes(line.Substring(0, 4));
            byte[] rest = line.Length > 5 ? Convert.FromBase64String(line.Substring(5)) : new byte[0];
            var frame = new byte[4 + rest.Length];
            code.CopyTo(frame, 0);
            rest.CopyTo(frame, 4);
            return frame;
        }
    }
}
