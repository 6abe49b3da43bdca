/*
 * Declares lookups for a named local folder and the startup folder.
 */
namespace TalreVan.WinzorClientStartup
{
    public interface IInstallFolderHelper
    {
        public string GetLocalFolder(string folderName);

        public string GetStartupFolder();
    }
}
