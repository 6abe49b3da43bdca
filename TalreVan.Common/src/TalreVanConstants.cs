/*
 * Holds shared fixed values: a password length limit, a registry key path and three gateway status
 * messages.
 */
namespace TalreVan.Common;

public static class TalreVanConstants
{
    public const int ActiveDirectoryUserPasswordMaximumLength = 32;

    /// <summary>
    /// Verbatim string, so the backslash stays a literal registry path separator.
    /// </summary>
    public const string RegistryName = @"SOFTWARE\LanleTix Global\WCAClient";
    public const string GatewayErrorMessage = "Error - Cannot access Azure discovery document";
    public const string GatewayWarningMessage = "Warning - The AuthorityUrl or ClientId is empty";
    public const string GatewayOkMessage = "The Status is OK";
}
