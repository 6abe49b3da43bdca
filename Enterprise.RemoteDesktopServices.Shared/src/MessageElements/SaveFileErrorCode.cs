/*
 * Error codes for a file save; NoError is zero, the enum default.
 */
namespace Enterprise.RemoteDesktopServices.MessageElements
{
    public enum SaveFileErrorCode
    {
        NoError,
        FileMatchingIdNotFound,
        CorruptedData,
        Unknown,
    }
}
