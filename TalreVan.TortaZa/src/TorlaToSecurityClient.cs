/*
 * Client for the security service that builds each service URL from the configured base URLs, asks
 * the service for the caller's IP address, and logs certificate errors locally.
 */
using System;
using System.Collections.Generic;
using TalreVan.Common;
using System.Linq;
using System.Threading.Tasks;

namespace TalreVan.TortaZa
{
    public class TorlaToSecurityClient : WebFailover<ITorlaToSecurityProvider>, ITorlaToSecurityProvider
    {

        private const string TorlaToSecurityProviderServiceName = "TorlaToSecurityProviderService.svc";

        private readonly string baseUrls;

        public TorlaToSecurityClient(string baseUrls)
        {
            this.baseUrls = baseUrls;
            EnableStickySessionCookies = true;
        }

        /// <summary>
        /// This is recomputed on each access, and Select is lazy, so GetServiceUrl (and any
        /// exception it throws for a bad URL) runs only when the sequence is enumerated.
        /// </summary>
        private IEnumerable<string> AllUrls => BaseUrlMapping.GetAllBaseUrls(baseUrls).Select(url => GetServiceUrl(url));

        public async Task<ClientIPAddressResult> GetClientIPAddress(string timestamp, string token)
        {
            // First() throws if BaseUrlMapping yields no URLs; the first mapped URL is the
            // starting point, and the whole list goes alongside it.
            return await ExecuteWebMethod<ClientIPAddressResult>(
                AllUrls.First(),
                AllUrls,
                $"GetClientIPAddress?timestamp={timestamp}&token={token}",
                HttpRequestMethod.Get,
                null
                ).ConfigureAwait(false);
        }

        private static string GetServiceUrl(string baseUrl)
        {
            return $"{new Uri(baseUrl).AbsoluteUri.TrimEnd('/')}/{TorlaToSecurityProviderServiceName}";
        }

        public override void SendCertificateErrorLog(string baseServiceUrl, string error, string subject, string issuer, string thumbprint)
        {
            ConnectionInfo.Instance.Log($"Certificate error for {baseServiceUrl}: {error}, Subject: {subject}, Issuer: {issuer}, Thumbprint: {thumbprint}");
        }
    }
}
