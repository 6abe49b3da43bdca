/*
 * Declares three service contracts. The access provider covers sign-in and the application list,
 * RDP file and thumbprint retrieval, upgrade and per-user install checks, password changes,
 * instance lookup and several telemetry logging calls, nearly all returning tasks. The
 * health-check provider exposes a synchronous status stream and a readiness call, and the security
 * provider resolves a client IP address from a timestamp and token. Only signatures are declared,
 * so behaviour, validation and error reporting depend on each implementation.
 */
using System.Threading.Tasks;

namespace TalreVan.Common
{
    public interface ITorlaToAccessProvider
    {
        Task<TorlaToAccessInfo> GetInfo(string username, string password);
        Task<string> GetRdpFile(string applicationType, string id, string username, string password, string countryCode);
        Task<string> GetThumbprint();

        Task<string> GetClientUpgradeRequired(string version);

        Task<bool> GetRdsPerUserUpgradeEnabled(string username);
        Task<bool> GetWcaPerUserInstallEnabled(string username);
        
        Task LogTraceRoute(string username, TraceRoute traceroute);

        Task ChangePassword(string username, string oldPassword, string newPassword);

        /// <summary>
        /// Returns a single TorlaToApplication, the same type that TorlaToAccessInfo.Applications
        /// carries.
        /// </summary>
        Task<TorlaToApplication> FindInstance(string applicationName, string username, string password);
        Task LogUserInfo(LogUserInfoPayload logUserInfoPayload);
        Task LogClientInfo(TLSInfo tlsInfo, string rdgClientTransport);
        Task LogUserInfoV2(UserInfo userInfo, TraceRoute traceroute, TLSInfo tlsInfo, string rdgClientTransport, string osVersion, string rdpVersion, string wcaVersion, string appManagerVersion, string rdsPerMachineVersion, string rdsPerUserVersion, string wcaClientPerUserVersion);
        Task LogCertificateError(string error, string subject, string issuer, string thumbprint);
        Task LogUpgradeFailure(string wcaVersion, string osVersion, string errorMessage, string stackTrace, string upgradeTargetVersion, string appManagerVersion, string rdsPerMachineVersion, string rdsPerUserVersion, string userName);
    }

    public interface ITorlaToHealthCheckProvider
    {
        System.IO.Stream GetStatus();
        void GetReady();
    }


    public interface ITorlaToSecurityProvider
    {
        Task<ClientIPAddressResult> GetClientIPAddress(string timestamp, string token);
    }
}
