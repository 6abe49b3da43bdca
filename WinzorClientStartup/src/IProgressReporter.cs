/*
 * Declares a receiver for progress messages given as plain text.
 */
namespace TalreVan.WinzorClientStartup
{
    public interface IProgressReporter
    {
        public void ReportProgress(string message);
    }
}
