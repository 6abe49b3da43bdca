/*
 * Outcome codes for a directory listing; None is zero, the enum default.
 */
namespace Enterprise.RemoteDesktopServices.MessageElements
{
    public enum ListDirectoryError
    {
        None,
        DirectoryNotFound,
        UnauthorisedAccess,
        UnkownIOException,
        Timeout
    }
}
