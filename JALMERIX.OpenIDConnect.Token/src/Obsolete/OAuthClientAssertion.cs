/*
 * Static wrappers for older callers that adapt a client-creating delegate to IHttpClientFactory
 * and forward to OAuthClientTokenGenerator with no cancellation.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

namespace JALMERIX.OpenIDConnect.Token.Obsolete
{
    [Obsolete("Instantiate the object OAuthClientTokenGenerator by providing an IHttpClientFactory to create the HttpClient instead")]
    public static class OAuthClientAssertion
    {
        /// <summary>
        /// The delegate is invoked once per token request, and the client it returns is disposed
        /// after that request.
        /// </summary>
        public static async Task<string> GetClientAccessTokenAsync(string tokenEndpoint, RSA privateKey, X509Certificate2 certificate, string azp, string aud, Func<HttpClient> httpClientFactory)
        {
            var tokenGenerator = new OAuthClientTokenGenerator(new ObsoleteIHttpClientFactory(httpClientFactory));
            return await tokenGenerator.GetClientAccessTokenAsync(tokenEndpoint, privateKey, certificate, azp, aud, CancellationToken.None).ConfigureAwait(false);
        }

        /// <summary>
        /// A new HttpClient is created for the single request.
        /// </summary>
        public static async Task<string> GetClientAccessTokenAsync(string tokenEndpoint, RSA privateKey, X509Certificate2 certificate, string azp, string aud)
        {
            var tokenGenerator = new OAuthClientTokenGenerator(new ObsoleteIHttpClientFactory(() => new HttpClient()));
            return await tokenGenerator.GetClientAccessTokenAsync(tokenEndpoint, privateKey, certificate, azp, aud, CancellationToken.None).ConfigureAwait(false);
        }
        private class ObsoleteIHttpClientFactory : IHttpClientFactory
        {
            /// <summary>
            /// A null delegate is rejected in the constructor, before any request is made.
            /// </summary>
            private readonly Func<HttpClient> httpClientFactory;

            public ObsoleteIHttpClientFactory(Func<HttpClient> httpClientFactory) 
            {
                this.httpClientFactory = httpClientFactory ?? throw new ArgumentNullException(nameof(httpClientFactory));
            }

            /// <summary>
            /// The client name is ignored, and every name gets the delegate's result.
            /// </summary>
            public HttpClient CreateClient(string name)
            {
                return httpClientFactory();
            }
        }
    }
}
