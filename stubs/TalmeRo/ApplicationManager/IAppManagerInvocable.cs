// Stand-in for the maker's framework (TalmeRo.ApplicationManager.Common): a type the
// Application Manager creates by name and runs with the caller's state.
namespace TalmeRo.ApplicationManager.Common
{
    public interface IAppManagerInvocable
    {
        AppManagerResult Invoke(bool waitForMutex, object state);
    }
}
