/*
 * Client for the access service: each public method builds a method name or query string, plus a
 * dictionary payload, and hands it to the WebFailover base, which this class configures and whose
 * logging hooks it overrides. Calls that pass both PrimaryUrl and AllUrls go through
 * ExecuteWebMethod; the rest use ExecuteWithoutFailover with PrimaryUrl alone. Every service URL
 * comes from the baseUrls string via BaseUrlMapping and GetServiceUrl. Connection outcomes,
 * load-balancer cookie changes, sticky-session errors and certificate errors are written to
 * ConnectionInfo.Instance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using TalreVan.Common;
using System.Linq;


namespace TalreVan.TortaZa
{
    public class WebTorlaToAccessProvider : WebFailover<ITorlaToAccessProvider>, ITorlaToAccessProvider
    {
        private readonly string baseUrls;

        private const string TorlaToAccessProviderServiceName = "TorlaToAccessProviderService.svc";

        /// <summary>
        /// The four-minute span given to the base constructor is the only timing setting made in
        /// this class.
        /// </summary>
        public WebTorlaToAccessProvider(string baseUrls)
            : base(null, TimeSpan.FromMinutes(4))
        {
            this.baseUrls = baseUrls;
            // Sticky session cookies are switched on before any call is made; LogCookieChange and
            // LogStickySessionError below are the overrides that write the cookie and
            // sticky-session messages.
            EnableStickySessionCookies = true;
        }

        /// <summary>
        /// This is recomputed on every access, so the region lookup runs once per call and uses
        /// whatever BaseUrlMapping returns at that moment.
        /// </summary>
        private string PrimaryUrl => GetServiceUrl(BaseUrlMapping.GetBaseUrlForCurrentRegion(baseUrls));
        private IEnumerable<string> AllUrls => BaseUrlMapping.GetAllBaseUrls(baseUrls).Select(url => GetServiceUrl(url));

        /// <summary>
        /// Used only when GetRdpFile is given no country code.
        /// </summary>
        private static string GetCurrentUserCountryCode() => CountryProvider.GetCountryIso();

        /// <summary>
        /// Username and password go in the POST body, not in the query string.
        /// </summary>
        public async Task<TorlaToAccessInfo> GetInfo(string username, string password)
        {
            return await ExecuteWebMethod<TorlaToAccessInfo>(
                PrimaryUrl,
                AllUrls,
                nameof(GetInfo),
                HttpRequestMethod.Post,
                new Dictionary<string, object>() {
                        { "username", username },
                        { "password", password }
                });
        }

        public async Task<string> GetRdpFile(string applicationType, string id, string username, string password, string countryCode = null)
        {
            // The local country is used only when countryCode is null; an empty string is sent
            // unchanged.
            var payload = new Dictionary<string, object>()
            {
                { "applicationType", applicationType },
                { "id", id },
                { "username", username },
                { "password", password },
                { "countryCode", countryCode ?? GetCurrentUserCountryCode() },
            };
            return await ExecuteWebMethod<string>(
                PrimaryUrl,
                AllUrls,
                nameof(GetRdpFile),
                HttpRequestMethod.Post,
                payload
            );
        }

        public async Task<string> GetThumbprint()
        {
            // An empty dictionary is passed as the body, not null, unlike the GET calls, which
            // send null.
            return await ExecuteWebMethod<string>(
                PrimaryUrl,
                AllUrls,
                nameof(GetThumbprint),
                HttpRequestMethod.Post,
                new Dictionary<string, object>() { }
            );
        }

        public async Task<string> GetClientUpgradeRequired(string version)
        {
            // Only PrimaryUrl is passed, so no other base URL is available to this call.
            return await ExecuteWithoutFailover<string>(
                PrimaryUrl ?? "",
                $"GetClientUpgradeRequired?version={version}",
                HttpRequestMethod.Get,
                null
            );
        }

        public async Task<bool> GetRdsPerUserUpgradeEnabled(string username)
        {
            // A null username becomes an empty string before escaping, because
            // Uri.EscapeDataString throws on null; for example, "a b&c" is sent as "a%20b%26c".
            return await ExecuteWithoutFailover<bool>(
                PrimaryUrl,
                $"GetRdsPerUserUpgradeEnabled?username={Uri.EscapeDataString(username ?? string.Empty)}",
                HttpRequestMethod.Get,
                null
            );
        }

        public async Task<bool> GetWcaPerUserInstallEnabled(string username)
        {
            // This uses the same escaping as GetRdsPerUserUpgradeEnabled; only the service method
            // name differs.
            return await ExecuteWithoutFailover<bool>(
                PrimaryUrl,
                $"GetWcaPerUserInstallEnabled?username={Uri.EscapeDataString(username ?? string.Empty)}",
                HttpRequestMethod.Get,
                null
            );
        }

        public async Task LogTraceRoute(string username, TraceRoute traceroute)
        {
            // The call posts to the primary URL alone, with the TraceRoute object placed in the
            // payload as given.
            await ExecuteWithoutFailover(
                PrimaryUrl,
                nameof(LogTraceRoute),
                HttpRequestMethod.Post,
                new Dictionary<string, object>()
                {
                    { "username", username },
                    { "traceroute", traceroute }
                }
            );
        }

        public async Task LogUserInfo(LogUserInfoPayload logUserInfoPayload)
        {
            await ExecuteWithoutFailover(
                PrimaryUrl,
                nameof(LogUserInfo),
                HttpRequestMethod.Post,
                new Dictionary<string, object>()
                {
                        { "logUserInfoPayload", logUserInfoPayload },
                }
            );
        }

        public async Task LogClientInfo(TLSInfo tlsInfo, string rdgClientTransport)
        {
            await ExecuteWithoutFailover(
                PrimaryUrl,
                nameof(LogClientInfo),
                HttpRequestMethod.Post,
                new Dictionary<string, object>()
                {
                    { "tlsInfo", tlsInfo },
                    { "rdgClientTransport", rdgClientTransport },
                }
            );
        }

        public async Task LogUserInfoV2(UserInfo userInfo, TraceRoute traceroute, TLSInfo tlsInfo, string rdgClientTransport, string osVersion, string rdpVersion, string wcaVersion,
            string appManagerVersion,
            string rdsPerMachineVersion,
            string rdsPerUserVersion,
            string wcaClientPerUserVersion)
        {
            // Every argument goes into the payload under its parameter name; null values are added
            // as null entries rather than left out.
            var payload = new Dictionary<string, object>()
            {
                { "userInfo", userInfo },
                { "traceroute", traceroute },
                { "tlsInfo", tlsInfo },
                { "rdgClientTransport", rdgClientTransport },
                { "osVersion", osVersion },
                { "rdpVersion", rdpVersion },
                { "wcaVersion", wcaVersion },
                { "appManagerVersion", appManagerVersion },
                { "rdsPerMachineVersion", rdsPerMachineVersion },
                { "rdsPerUserVersion", rdsPerUserVersion },
                { "wcaClientPerUserVersion", wcaClientPerUserVersion }
            };
            await ExecuteWithoutFailover(
                PrimaryUrl,
                nameof(LogUserInfoV2),
                HttpRequestMethod.Post,
                payload
            );
        }

        public async Task LogUpgradeFailure(
            string wcaVersion,
            string osVersion,
            string errorMessage,
            string stackTrace,
            string upgradeTargetVersion,
            string appManagerVersion,
            string rdsPerMachineVersion,
            string rdsPerUserVersion,
            string userName)
        {
            var payload = new Dictionary<string, object>()
            {
                { "wcaVersion", wcaVersion },
                { "osVersion", osVersion },
                { "errorMessage", errorMessage },
                { "stackTrace", stackTrace },
                { "upgradeTargetVersion", upgradeTargetVersion },
                { "appManagerVersion", appManagerVersion },
                { "rdsPerMachineVersion", rdsPerMachineVersion },
                { "rdsPerUserVersion", rdsPerUserVersion },
                { "userName", userName }
            };

            // Unlike the other logging calls, this one never throws: every exception from the post
            // is discarded, so callers get a completed task even when nothing was logged.
            try
            {
                await ExecuteWithoutFailover(
                    PrimaryUrl,
                    nameof(LogUpgradeFailure),
                    HttpRequestMethod.Post,
                    payload
                );
            }
            catch
            {
                // Avoid masking original upgrade failures if logging fails.
            }
        }

        private static string GetServiceUrl(string baseUrl)
        {
            return $"{new Uri(baseUrl).AbsoluteUri.TrimEnd('/')}/{TorlaToAccessProviderServiceName}";
        }
        public async Task ChangePassword(string username, string oldPassword, string newPassword)
        {
            // The result is typed as object and discarded; only success or an exception matters to
            // the caller.
            await ExecuteWebMethod<object>(
                PrimaryUrl,
                AllUrls,
                nameof(ChangePassword),
                HttpRequestMethod.Post,
                new Dictionary<string, object>() {
                    { "username", username },
                    { "oldPassword", oldPassword },
                    { "newPassword", newPassword }
                }
            );
        }

        protected override void LogConnection(string url, string serviceMethod, HttpRequestMethod httpMethod, TimeSpan rtt, Exception ex)
        {
            // A null exception marks success. Authority drops the path and default port, and rtt
            // prints with three decimals and a dot whatever the user's culture, so 0.5 s gives
            // "host connection succeeded (0.500s)".
            if (ex == null)
            {
                ConnectionInfo.Instance.Log(new Uri(url).Authority + " connection succeeded (" + rtt.TotalSeconds.ToString("f3", CultureInfo.InvariantCulture) + "s)");
            }
            else
            {
                // Failures also record the service method, the HTTP verb and, on a new line,
                // GetUserFriendlyErrorMessage.
                ConnectionInfo.Instance.Log(new Uri(url).Authority + " connection failed (" + rtt.TotalSeconds.ToString("f3", CultureInfo.InvariantCulture) + "s). " + "ServiceMethod: " + serviceMethod + ", HttpMethod: " + httpMethod.ToString() + ":\r\n" + ex.GetUserFriendlyErrorMessage());
            }
        }

        protected override void LogCookieChange(string authority, string cookieName, string previousValue, string newValue)
        {
            // A null previous value means the cookie is new for this authority; otherwise both the
            // old and new values are logged.
            if (previousValue == null)
            {
                ConnectionInfo.Instance.Log($"{authority} LB cookie assigned: {cookieName}={newValue}");
            }
            else
            {
                ConnectionInfo.Instance.Log($"{authority} LB cookie changed: {cookieName} {previousValue} -> {newValue}");
            }
        }

        protected override void LogStickySessionError(string authority, Exception ex)
        {
            ConnectionInfo.Instance.Log(authority + " sticky session error: " + ex.GetUserFriendlyErrorMessage());
        }

        /// <summary>
        /// Unlike SendCertificateErrorLog, this posts the error to the service at PrimaryUrl, and
        /// it does not catch failures from that post.
        /// </summary>
        public async Task LogCertificateError(string error, string subject, string issuer, string thumbprint)
        {
            var payload = new Dictionary<string, object>()
            {
                { "error", error },
                { "subject", subject },
                { "issuer", issuer },
                { "thumbprint", thumbprint }
            };
            await ExecuteWithoutFailover(
                PrimaryUrl,
                nameof(LogCertificateError),
                HttpRequestMethod.Post,
                payload
            );
        }

        public override void SendCertificateErrorLog(string baseServiceUrl, string error, string subject, string issuer, string thumbprint)
        {
            // This writes only to the local connection log and makes no web request; the text
            // matches the security client's override.
            ConnectionInfo.Instance.Log($"Certificate error for {baseServiceUrl}: {error}, Subject: {subject}, Issuer: {issuer}, Thumbprint: {thumbprint}");
        }


        public async Task<TorlaToApplication> FindInstance(string applicationName, string username, string password)
        {
            // Credentials go in the POST body, and both PrimaryUrl and AllUrls are passed, as in
            // GetInfo.
            return await ExecuteWebMethod<TorlaToApplication>(
                PrimaryUrl,
                AllUrls,
                nameof(FindInstance),
                HttpRequestMethod.Post,
                new Dictionary<string, object>() {
                        { "applicationName", applicationName },
                        { "username", username },
                        { "password", password }
                });
        }
    }
}
