// Stand-in for the maker's framework (TalmeRo.ApplicationManager.Common): the result an
// Application Manager invocation hands back. Success is 0, as callers return the status as exit code.
namespace TalmeRo.ApplicationManager.Common
{
    public enum AppManagerResultStatus
    {
        Success = 0,
        Error = 1
    }

    public class AppManagerResult
    {
        public AppManagerResult(AppManagerResultStatus status, string message)
        {
            Status = status;
            Message = message;
        }

        public AppManagerResultStatus Status { get; }

        public string Message { get; }
    }
}
