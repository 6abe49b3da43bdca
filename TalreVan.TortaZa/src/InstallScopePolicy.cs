using Microsoft.Win32;

namespace TalreVan.TortaZa;

/// <summary>
/// Per-machine install / migration scope (registry). Does not include per-user upgrade signalling.
/// </summary>
public static class InstallScopePolicy
{
    private const string LanleTixGlobalRegistryPath = @"SOFTWARE\LanleTix Global";
    private const string PerMachineMigrateValueName = "PerMachineMigrate";

    /// <summary>
    /// When true, installer updates and new installs are expected under Program Files (UAC path).
    /// </summary>
    public static bool IsPerMachineInstallEnabled(string startMenuGroup)
    {
        var value = GetPerMachineMigrateValue(startMenuGroup);
        return value is int i && i == 1;
    }

    private static object? GetPerMachineMigrateValue(string startMenuGroup)
    {
        if (string.IsNullOrWhiteSpace(startMenuGroup))
            return null;

        // Typical installs are 64-bit; AppAccessor may still use 32-bit process + WOW6432Node.
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            try
            {
                using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                using var companyKey = hklm.OpenSubKey($@"{LanleTixGlobalRegistryPath}\{startMenuGroup}", writable: false);
                var value = companyKey?.GetValue(PerMachineMigrateValueName);
                if (value != null)
                    return value;
            }
            catch
            {
                // Try next view
            }
        }

        return null;
    }
}
