/*
 * Steps named for a save sent in parts: Begin, Data, End (0, 1, 2).
 */
namespace Enterprise.RemoteDesktopServices.MessageElements
{
    public enum SaveLargeFileMessageCommand
    {
        Begin,
        Data,
        End,
    }
}
