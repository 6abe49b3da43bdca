// Stand-in for the maker's framework (TalmeRo): the Windows RECT structure.
using System.Runtime.InteropServices;

namespace TalmeRo
{
    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }
}
