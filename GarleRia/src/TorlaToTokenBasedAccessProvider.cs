/*
 * Client for a token-authenticated web service that sits on a failover base class. Each public
 * call packs its arguments into a dictionary of named values and goes through
 * ExecuteWebMethodWithHeader. That method first makes sure the OIDC access token is valid, logging
 * in under a lock shared by all instances when it is not. It then sends the token as a Bearer
 * header, together with the current region's service URL and the full URL list, to the base
 * class's ExecuteWebMethod. The forceLogin flag carries the last login outcome into the next login
 * prompt. Connection, cookie and certificate events are written to ConnectionInfo.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using TalreVan.Common;
using TalreVan.TortaZa;
using JALMERIX.OpenIDConnect.Login;

namespace TalreVan.GarleRia
{
    /// <summary>
    /// The TorlaTo access provider that uses a OAuth 2.0 access token to communicate with the TorlaTo Server
    /// </summary>
    internal class TorlaToTokenBasedAccessProvider : 
        WebFailover<ITorlaToTokenBasedAccessProvider>, // adding WebFailover add failover capabilities
        ITorlaToTokenBasedAccessProvider // it is a accessor
    {
        /// <summary>
        /// The provider never splits this string itself; BaseUrlMapping uses it both to pick the
        /// current region's base URL and to list every base URL.
        /// </summary>
        private readonly string baseUrls;
        private readonly IOidcLoginProvider loginProvider;
        /// <summary>
        /// Not readonly: PerformLogin sets it to true after a failed login and back to false after
        /// a successful one, so the prompt for the next login follows the last outcome.
        /// </summary>
        private bool forceLogin;
        private const string TorlaToAccessProviderServiceName = "TorlaToTokenBasedAccessProviderService.svc";

        public TorlaToTokenBasedAccessProvider(string baseUrls, 
            IOidcLoginProvider loginProvider, 
            bool forceLogin = false)
        {
            this.baseUrls = baseUrls;
            this.loginProvider = loginProvider;
            this.forceLogin = forceLogin;
            // Turns on the base class's sticky session cookies; the cookie-change and
            // sticky-session-error overrides below write those events to ConnectionInfo.
            EnableStickySessionCookies = true;
        }
        
        /// <summary>
        /// Expression-bodied, so the region lookup and URL building run again on every request
        /// rather than being cached.
        /// </summary>
        protected virtual string PrimaryUrl => GetServiceUrl(BaseUrlMapping.GetBaseUrlForCurrentRegion(baseUrls));

        /// <summary>
        /// Maps every configured base URL to its service URL the same way as PrimaryUrl, so both
        /// lists point at the same service file.
        /// </summary>
        protected virtual IEnumerable<string> AllUrls => BaseUrlMapping.GetAllBaseUrls(baseUrls).Select(url => GetServiceUrl(url));

        /// <summary>
        /// Uses relative Uri resolution, so a trailing slash matters: a base whose path ends in
        /// /app/ yields /app/ followed by the service file name, while a base ending in /app
        /// without the slash replaces the app segment with that name.
        /// </summary>
        private static string GetServiceUrl(string baseUrl)
        {
            var url = new Uri(new Uri(baseUrl), TorlaToAccessProviderServiceName);
            return url.AbsoluteUri;
        }
        // methods

        public async Task<string> GetClientUpgradeRequired(string version)
        {
            // The version text is appended directly after version= to form the method path for
            // this GET.
            return await ExecuteWebMethodWithHeader<string>("GetClientUpgradeRequired?version=" + version, HttpRequestMethod.Get);
        }

        public async Task<bool> GetRdsPerUserUpgradeEnabled()
        {
            return await ExecuteWebMethodWithHeader<bool>("GetRdsPerUserUpgradeEnabled", HttpRequestMethod.Get);
        }

        public async Task<bool> GetWcaPerUserInstallEnabled()
        {
            return await ExecuteWebMethodWithHeader<bool>("GetWcaPerUserInstallEnabled", HttpRequestMethod.Get);
        }

        public async Task LogTraceRoute(TraceRoute traceroute)
        {
            var parameters = new Dictionary<string, object> { { "traceroute", traceroute } };
            await ExecuteWebMethodWithHeader<object>("LogTraceRoute", HttpRequestMethod.Post, parameters);
        }

        public async Task LogUserInfo(LogUserInfoPayload logUserInfoPayload)
        {
            var parameters = new Dictionary<string, object> { { "logUserInfoPayload", logUserInfoPayload } };
            await ExecuteWebMethodWithHeader<object>("LogUserInfo", HttpRequestMethod.Post, parameters);
        }
        
        public async Task LogClientInfo(TLSInfo tlsInfo, string rdgClientTransport)
        {
            var parameters = new Dictionary<string, object>
            {
                { "tlsInfo", tlsInfo },
                { "rdgClientTransport", rdgClientTransport },
            };

            await ExecuteWebMethodWithHeader<object>("LogClientInfo", HttpRequestMethod.Post, parameters);
        }

        public async Task LogUserInfoV2(UserInfo userInfo, TraceRoute traceroute, TLSInfo tlsInfo, string rdgClientTransport, string osVersion, string rdpVersion, string wcaVersion, string appManagerVersion, string rdsPerMachineVersion, string rdsPerUserVersion, string wcaClientPerUserVersion)
        {
            var parameters = new Dictionary<string, object> {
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

            await ExecuteWebMethodWithHeader<object>("LogUserInfoV2", HttpRequestMethod.Post, parameters);
        }

        public async Task LogUpgradeFailure(string wcaVersion, string osVersion, string errorMessage, string stackTrace, string upgradeTargetVersion, string appManagerVersion, string rdsPerMachineVersion, string rdsPerUserVersion, string userName)
        {
            var parameters = new Dictionary<string, object> {
                { "wcaVersion", wcaVersion },
                { "osVersion", osVersion },
                { "errorMessage", errorMessage },
                { "stackTrace", stackTrace },
                { "upgradeTargetVersion", upgradeTargetVersion },
                { "appManagerVersion", appManagerVersion },
                { "rdsPerMachineVersion", rdsPerMachineVersion },
                { "rdsPerUserVersion", rdsPerUserVersion },
                { "userName", userName },
            };

            // Login runs inside ExecuteWebMethodWithHeader, so a login failure thrown by
            // PerformLogin is swallowed here too, though forceLogin has already been set to true.
            try
            {
                await ExecuteWebMethodWithHeader<object>("LogUpgradeFailure", HttpRequestMethod.Post, parameters);
            }
            catch
            {
                // SWALLOW ANY EXCEPTIONS: Upgrade failure logging is best-effort, and we don't want to break the upgrade process if it fails.
            }
        }

        public async Task<TorlaToAccessInfo> GetInfo()
        {
            try
            {
                // The [] collection expression sends an empty parameter dictionary rather than a
                // null body.
                return await ExecuteWebMethodWithHeader<TorlaToAccessInfo>("GetInfo", HttpRequestMethod.Post, []);
            }
            catch (WebFaultException<string> ex)
            {
                // WebFaultException uses the status code's enum name as its message, so a 401
                // response arrives with the message Unauthorized and the pending login is
                // cancelled. The exception is rethrown in every case, and only the string-detail
                // variant is caught.
                if (ex.Message.Contains("Unauthorized"))
                {
                    loginProvider.CancelLogin();
                }
                throw;
            }
        }

        public async Task<string> GetRdpFile(string applicationType, string id, string countryCode, bool reconnect = false, string terminalServer = "")
        {
            var parameters = new Dictionary<string, object>{
                {"applicationType", applicationType},
                {"id",  id},
                {"countryCode", countryCode ?? CountryProvider.GetCountryIso()},
                {"reconnect", reconnect},
                {"terminalServer", terminalServer},
            };

            return await ExecuteWebMethodWithHeader<string>("GetRdpFile", HttpRequestMethod.Post, parameters);
        }

        public async Task<string> GetThumbprint()
        {
            return await ExecuteWebMethodWithHeader<string>("GetThumbprint", HttpRequestMethod.Post, []);
        }

        // implementation

        private async Task<T> ExecuteWebMethodWithHeader<T>(string serviceMethod, HttpRequestMethod httpMethod, Dictionary<string, object> body = null)
        {
            // The token is refreshed before the header reads it, so the header carries the token
            // from any login that just ran. The header is rebuilt on every call for the same
            // reason.
            RefreshToken();
            Dictionary<string, string> headers = new()
            {
                { "Authorization", "Bearer " + loginProvider.GetAccessToken() }
            };
            loginProvider.GetAccessToken();
            return await ExecuteWebMethod<T>(PrimaryUrl, AllUrls, serviceMethod, httpMethod, body, headers);
        }
        
        private void RefreshToken()
        {
            // The lock is static, so concurrent calls from any instance queue here. A caller that
            // waited re-checks validity after the first caller's login and skips a second login.
            lock (lockPerformLogin)
            {
                if (!loginProvider.IsAccessTokenValid()) // access token expired
                {
                    PerformLogin();
                }
            }
        }

        void PerformLogin()
        {
            // After a failed attempt or when constructed with forceLogin, the explicit login
            // prompt is requested instead of the default one.
            OIDCLoginResponseMessage responseMessage = loginProvider.PerformLogin(forceLogin ? OIDCLoginRequestMessage.LoginPrompt.Login : OIDCLoginRequestMessage.LoginPrompt.Default);

            if (responseMessage.Error != OIDCLoginResponseMessage.ErrorType.None)
            {
                // When a description is present it goes on a new line after the error string;
                // otherwise only the error string is used.
                string errorString = string.IsNullOrEmpty(responseMessage.ErrorDescription) ? responseMessage.ErrorString : responseMessage.ErrorString + Environment.NewLine + responseMessage.ErrorDescription;
                forceLogin = true;
                // The flag is set before throwing so the next attempt prompts again. The exception
                // leaves through RefreshToken, and the lock statement releases the lock on the way
                // out.
                throw new Exception(errorString);
            }

            forceLogin = false; // we don't need to force login next time if we succeeded here
        }

        protected override void LogConnection(string url, string serviceMethod, HttpRequestMethod httpMethod, TimeSpan rtt, Exception ex)
        {
            if (ex == null)
            {
                // Only the URL authority (host and port) is logged. The round trip is shown with
                // three decimals in invariant culture, so 1.23456 seconds prints as 1.235s.
                ConnectionInfo.Instance.Log(new Uri(url).Authority + " connection succeeded (" + rtt.TotalSeconds.ToString("f3", CultureInfo.InvariantCulture) + "s)");
            }
            else
            {
                ConnectionInfo.Instance.Log(new Uri(url).Authority + " connection failed (" + rtt.TotalSeconds.ToString("f3", CultureInfo.InvariantCulture) + "s). ServiceMethod: " + serviceMethod + ", HttpMethod: " + httpMethod + ":\r\n" + ex.GetUserFriendlyErrorMessage());
            }    
        }

        protected override void LogCookieChange(string authority, string cookieName, string previousValue, string newValue)
        {
            // A null previous value means the load-balancer cookie is new for this authority; any
            // other value is logged as a change from old to new.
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

        public async Task LogCertificateError(string error, string subject, string issuer, string thumbprint)
        {
            var parameters = new Dictionary<string, object> {
                { "error", error },
                { "subject", subject },
                { "issuer", issuer },
                { "thumbprint", thumbprint }
            };

            // Goes only to the primary URL, through the base class's no-failover path, and never
            // calls RefreshToken, so no login or Bearer header is involved.
            await ExecuteWithoutFailover(PrimaryUrl, "LogCertificateError", HttpRequestMethod.Post, parameters, null);
        }

        public override void SendCertificateErrorLog(string baseServiceUrl, string error, string subject, string issuer, string thumbprint)
        {
            // Writes the certificate details to the local ConnectionInfo log only; no request is
            // sent from this override.
            ConnectionInfo.Instance.Log($"Certificate error for {baseServiceUrl}: {error}, Subject: {subject}, Issuer: {issuer}, Thumbprint: {thumbprint}");
        }

        /// <summary>
        /// Static, so one lock guards the login of every provider instance in the process.
        /// </summary>
        private static object lockPerformLogin = new();

        public async Task<TorlaToApplication> FindInstance(string applicationName)
        {
            var parameters = new Dictionary<string, object>{
                {"applicationName", applicationName}
            };

            return await ExecuteWebMethodWithHeader<TorlaToApplication>("FindInstance", HttpRequestMethod.Post, parameters);
        }
    }
}
