using Microsoft.Win32;

namespace TalreVan.TortaZa;

public static class RegistryUtils
{
    internal static string LmCompatibilityLevel = "LmCompatibilityLevel";
    internal static string LsaKeyPath = @"System\CurrentControlSet\Control\Lsa";

    public const string PublisherBypassListPath = @"Software\Microsoft\Terminal Server Client\PublisherBypassList";
    public const string TLSProtocolsPath = @"SYSTEM\CurrentControlSet\Control\SecurityProviders\SCHANNEL\Protocols";
    public const string TerminalServerClientPath = @"Software\Microsoft\Terminal Server Client";
    public static RegistryKey? GetPublisherBypassList() =>
        Registry.CurrentUser.CreateSubKey(PublisherBypassListPath);

    public static RegistryKey? GetTLSVersion(string version, string clientOrServer) =>
        Registry.LocalMachine.OpenSubKey($@"{TLSProtocolsPath}\TLS {version}\{clientOrServer}");

    public static RegistryKey? GetTerminalServer() =>
        Registry.CurrentUser.OpenSubKey(TerminalServerClientPath);

    /// <summary>
    /// Get the domain hint that was supplied during registration.
    /// Supports both user-based registration where the registry values are stored under HKEY_CURRENT_USER,
    /// and machine-based registration where they're stored under HKEY_LOCAL_MACHINE.
    /// </summary>
    public static string? GetDomainHint()
    {
        // First try CurrentUser (user-based registration)
        var domainHint = GetValueFromRegistry(RegistryHive.CurrentUser, @"SOFTWARE\LanleTix Global\WCAClient",
            "DomainHint");

        // If not found in CurrentUser, try LocalMachine (machine-based registration)
        if (domainHint == null)
        {
            domainHint = GetValueFromRegistry(RegistryHive.LocalMachine, @"SOFTWARE\LanleTix Global\WCAClient",
                "DomainHint");
        }

        return domainHint;
    }

    /// <summary>
    /// Get the authentication type that was supplied during registration.
    /// Supports both user-based registration where the registry values are stored under HKEY_CURRENT_USER,
    /// and machine-based registration where they're stored under HKEY_LOCAL_MACHINE.
    /// </summary>
    public static string? GetAuthenticationType()
    {
        // First try CurrentUser (user-based registration)
        var authType = GetValueFromRegistry(RegistryHive.CurrentUser, @"SOFTWARE\LanleTix Global\WCAClient",
            "AuthenticationType");

        // If not found in CurrentUser, try LocalMachine (machine-based registration)
        if (authType == null)
        {
            authType = GetValueFromRegistry(RegistryHive.LocalMachine, @"SOFTWARE\LanleTix Global\WCAClient",
                "AuthenticationType");
        }

        return authType;
    }

    private static string? GetValueFromRegistry(RegistryHive hiveKey, string subKey, string keyName)
    {
        using (var key = RegistryKey.OpenBaseKey(hiveKey, RegistryView.Registry32))
        using (var foundKey = key.OpenSubKey(subKey))
            return foundKey?.GetValue(keyName) as string;
    }

    /// <summary>
    /// only set if no value exists or less than the second value (13)
    /// </summary>
    public static void SetBypassThumbprint(string thumbprint)
    {
        if (string.IsNullOrEmpty(thumbprint)) return;

        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(PublisherBypassListPath);
            if ((int) key.GetValue(thumbprint, 0) < 13)
            {
                key.SetValue(thumbprint, 13, RegistryValueKind.DWord);
            }
        }
        catch (IOException ex)
        {
            ConnectionInfo.Instance.Log("SetBypassThumbprint Error:\r\n" + ex.ToString());
        }
    }

    public static void DeleteBypassThumbprint(string thumbprint)
    {
        if (!string.IsNullOrEmpty(thumbprint))
        {
            using var key = Registry.CurrentUser.CreateSubKey(PublisherBypassListPath);
            key.DeleteValue(thumbprint, false);
        }
    }

    /// <summary>
    /// Retrieves the TLS version setting from the Windows registry for a given TLS version and client/server role.
    /// Checks CurrentControlSet\Control\SecurityProviders\SCHANNEL\Protocols\TLS {version}\{clientOrServer} .
    /// </summary>
    public static int? GetTLSVersionEnabled(string version, string clientOrServer)
    {
        using var key = GetTLSVersion(version, clientOrServer);
        if (key == null) return null;

        var value = key.GetValue("Enabled");
        if (value == null) return null;

        return (int)value;
    }
    
    /// <summary>
    /// Retrieves the RDG (Remote Desktop Gateway) client transport mode setting from the Windows registry.
    /// Checks our Terminal Server Client registry key (CurrentUser\Software\Microsoft\Terminal Server Client) .
    /// Returns null if the registry key or value doesn't exist.
    /// Value 1 = TCP-only transport mode, other values = HTTP transport allowed.
    /// </summary>
    public static int? GetRDGClientTransport()
    {
        using var key = GetTerminalServer();
        if (key == null) return null;

        var value = key.GetValue("RDGClientTransport");
        if (value == null) return null;

        return (int)value;
    }

    public static string? GetNTLMAuthenticationSetting()
    {
        using var lsaKey = Registry.LocalMachine.OpenSubKey(LsaKeyPath);
        if (lsaKey == null)
            return null;
        
        if (lsaKey.GetValue(LmCompatibilityLevel) is int level)
            return level.ToString();

        return null;
    }
}
