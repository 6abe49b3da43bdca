using System.Threading.Tasks;

namespace TalreVan.WinzorClientStartup
{
    public interface IWinzorClientLauncher
    {
        /// <summary>
        /// To check whether local installation is up to date
        /// </summary>
        Task<TaskResult> CheckUpdateRequired();

        /// <summary>
        /// Install client app
        /// </summary>
        Task<TaskResult> InstallClientApp();

        /// <summary>
        /// Launch client app
        /// </summary>
        Task<TaskResult> LaunchClientApp();
    }

    public enum TaskStatusState
    {
        NotStarted,
        InProgress,
        Error,
        Completed,
    }
}
