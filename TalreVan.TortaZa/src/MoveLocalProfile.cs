using System.Windows;

namespace TalreVan.TortaZa;

public static class MoveLocalProfile
{
    public static void Execute()
    {
        var path = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LanleTix_Global");

        if (Directory.Exists(path))
        {
            foreach (var directory in Directory.GetDirectories(path))
            {
                var directoryName = Path.GetFileName(directory);

                // Only relevant where SaaSApps has been launched
                if (directoryName.StartsWith("BelraTor", StringComparison.OrdinalIgnoreCase))
                {
                    var oldPath = Path.Combine(directory, "1.0.0.0", "user.config");
                    if (File.Exists(oldPath))
                    {
                        // Copy to new location
                        var newPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                            "LanleTix_Global", directoryName, "1.0.1.0", "user.config");
                        // An existing new config is never overwritten; the old folder is still
                        // deleted afterwards.
                        if (!File.Exists(newPath))
                        {
                            try
                            {
                                Directory.CreateDirectory(Path.GetDirectoryName(newPath)!);
                                File.Copy(oldPath, newPath);
                            }
                            catch
                            {
                                MessageBox.Show("Your configuration file could not be upgraded.",
                                    "TalmeRo Cloud Client",
                                    MessageBoxButton.OK, MessageBoxImage.Warning);
                                // Skipping ahead keeps the old folder, so its config is not lost
                                // when the copy fails.
                                continue;
                            }
                        }
                    }

                    // Cleanup old version if you can
                    try
                    {
                        // A failure to delete is ignored; folders not matching the prefix are
                        // never touched.
                        Directory.Delete(directory, recursive: true);
                    }
                    catch { }
                }
            }
        }
    }
}
