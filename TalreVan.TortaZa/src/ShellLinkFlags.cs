using System;

namespace TalreVan.TortaZa
{
    /// <summary>
    /// Flags that state if the path is retained.
    /// </summary>
    [Flags]
    public enum SlgpCodes
    {
        SlgpShortpath = 1,
        SlgpUncpriority = 0x2,
        SlgpRawpath = 0x4
    }

    /// <summary>
    /// Flags that control how a shortcut is resolved.
    /// </summary>
    [Flags]
    public enum SlrCodes
    {
        SlrNoUi = 0x1,
        SlrAnyMatch = 0x2,
        SlrUpdate = 0x4,
        SlrNoUpdate = 0x8,
        SlrNoSearch = 0x10,
        SlrNoTrack = 0x20,
        SlrNoLinkInfo = 0x40,
        SlrInvokeMsi = 0x80
    }
}
