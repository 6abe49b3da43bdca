/*
 * Declares an asynchronous contract for fetching access info, RDP file text, a thumbprint, upgrade
 * settings and application instances, and for sending user, certificate and upgrade diagnostics.
 * Every member returns a Task, so callers await each result.
 */
using System.Threading.Tasks;

namespace TalreVan.Common;

public interface ITorlaToTokenBasedAccessProvider
{
    Task<TorlaToAccessInfo> GetInfo();
    Task<string> GetRdpFile(string applicationType, string id, string countryCode, bool reconnect = false, string terminalServer = "");
    Task<string> GetThumbprint();
    Task<string> GetClientUpgradeRequired(string version);
    Task<bool> GetRdsPerUserUpgradeEnabled();
    Task<bool> GetWcaPerUserInstallEnabled();
    Task<TorlaToApplication> FindInstance(string applicationName);
    Task LogUserInfo(LogUserInfoPayload logUserInfoPayload);
    /// <summary>
    /// Unlike LogUserInfo, which takes one payload object, this takes the user, route, TLS and
    /// component version details as separate arguments.
    /// </summary>
    Task LogUserInfoV2(UserInfo userInfo, TraceRoute traceroute, TLSInfo tlsInfo, string rdgClientTransport, string osVersion, string rdpVersion, string wcaVersion, string appManagerVersion, string rdsPerMachineVersion, string rdsPerUserVersion, string wcaClientPerUserVersion);
    Task LogCertificateError(string error, string subject, string issuer, string thumbprint);
    Task LogUpgradeFailure(string wcaVersion, string osVersion, string errorMessage, string stackTrace, string upgradeTargetVersion, string appManagerVersion, string rdsPerMachineVersion, string rdsPerUserVersion, string userName);
}
