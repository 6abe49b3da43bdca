/*
 * Chooses whether a search returns files or directories; Files is zero.
 */
namespace Enterprise.RemoteDesktopServices.MessageElements
{
    public enum SearchMode
    {
        Files,
        Directories
    }
}
