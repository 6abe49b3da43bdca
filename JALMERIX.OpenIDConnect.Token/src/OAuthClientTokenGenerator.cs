/*
 * Obtains a client-credentials access token by proving the client's identity with a signed JWT
 * rather than a secret. GetClientAccessTokenAsync checks its arguments, signs an assertion with
 * the given key and certificate, and posts it as a form to the token endpoint using an HttpClient
 * from the injected factory. It then reads either the access_token from a JSON body or an error
 * message. Every failure after the argument checks surfaces as InvalidOperationException with a
 * 'Failed to get access token.' prefix.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using JALMERIX.IdentitySecurity;

namespace JALMERIX.OpenIDConnect.Token
{
    public class OAuthClientTokenGenerator : IOAuthClientTokenGenerator
    {
        /// <summary>
        /// Supplies a fresh HttpClient for each token request, and that client is disposed when the
        /// request method returns.
        /// </summary>
        private readonly IHttpClientFactory clientFactory;
        private const string JsonContentType = "application/json";

        public OAuthClientTokenGenerator(IHttpClientFactory clientFactory)
        {
            this.clientFactory = clientFactory ?? throw new ArgumentNullException(nameof(clientFactory));
        }

        public async Task<string> GetClientAccessTokenAsync(string tokenEndpoint, RSA privateKey, X509Certificate2 certificate, string clientId, string audience, CancellationToken cancellationToken)
        {
            ThrowIfNullOrEmpty(tokenEndpoint, nameof(tokenEndpoint));
            ThrowIfNullOrEmpty(clientId, nameof(clientId));
            ThrowIfNullOrEmpty(audience, nameof(audience));
            if(privateKey == null)
                throw new ArgumentNullException(nameof(privateKey));
            if(certificate == null)
                throw new ArgumentNullException(nameof(certificate));

            // The assertion's audience is the token endpoint itself, not the audience argument,
            // which reaches the request only as a scope.
            string clientAssertion = GetClientAssertion(privateKey, certificate, tokenEndpoint, clientId);
            var response = await GetTokenResponseAsync(tokenEndpoint, clientId, audience, clientAssertion, cancellationToken).ConfigureAwait(false);
            // A non-success response becomes an exception whose message uses the server's error
            // and error_description fields when both are present.
            if (response.IsSuccessStatusCode)
            {                
                return await GetAccessTokenAsync(response).ConfigureAwait(false);
            }
            else
            {
                throw new InvalidOperationException(await GetErrorMessageAsync(response).ConfigureAwait(false));
            }
        }

        private static string GetClientAssertion(RSA privateKey, X509Certificate2 cert, string url, string clientId)
        {
            // Times are Unix seconds. With now = 1000, the assertion expires at 4600 (one hour
            // later) and is valid from 900, so a token endpoint whose clock runs up to 100 seconds
            // behind still accepts it.
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            long expiry = now + 3600;
            long notBefore = now - 100;

            // The same clientId is both issuer and subject, and a new GUID in jti makes each
            // assertion unique.
            JwtPayload jwtPayload = new()
            {
                { "jti", Guid.NewGuid().ToString() },
                { "sub", clientId},
                { "iss", clientId },
                { "aud", url },
                { "exp", expiry },
                { "iat", now},
                { "nbf", notBefore}
            };

            return JwtSecurity.GenerateSignedJwt(privateKey, cert, jwtPayload);
        }

        private async Task<HttpResponseMessage> GetTokenResponseAsync(string url, string azp, string aud, string clientAssertion, CancellationToken cancellationToken)
        {
            using var httpClient = clientFactory.CreateClient();

            httpClient.DefaultRequestHeaders.Add("Accept", JsonContentType);
            var formContent = new Dictionary<string, string>
            {
                { "client_id", azp },
                { "client_assertion_type", "urn:ietf:params:oauth:client-assertion-type:jwt-bearer" },
                { "client_assertion", clientAssertion },
                { "grant_type", "client_credentials"},
                { "scope", $"{aud}/.default" }
            };

            using var content  = new FormUrlEncodedContent(formContent);
            return await httpClient.PostAsync(url, content, cancellationToken).ConfigureAwait(false);
        }

        private static async Task<string> GetAccessTokenAsync(HttpResponseMessage response)
        {
            var tokenResponse = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            // An access token is returned only when the body is labelled application/json, parses
            // as a JSON object and has an access_token property. Malformed JSON throws with the
            // parse error as the inner exception, and any other case throws with the raw body
            // appended.
            if (ContentIsJson(response) && GetJObjectOrThrow(tokenResponse, GetFailedToGetTokenMessage(tokenResponse)).TryGetValue("access_token", out JToken accessToken))
            {
                return accessToken.Value<string>();
            }
            throw new InvalidOperationException(GetFailedToGetTokenMessage(tokenResponse));
        }

        private static async Task<string> GetErrorMessageAsync(HttpResponseMessage response)
        {
            string responseString = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            
            if (ContentIsJson(response))
            {
                var o = GetJObjectOrThrow(responseString, GetFailedToGetTokenMessage(responseString));
                // Both fields must be present, otherwise the raw body is used. Error
                // 'invalid_client' with a description yields 'Failed to get access token.
                // invalid_client.', then a line break and the description.
                if (o.TryGetValue("error", out JToken error) && o.TryGetValue("error_description", out JToken errorDescription))
                {
                    return GetFailedToGetTokenMessage($"{error}.\r\n{errorDescription}");
                }
            }
            return GetFailedToGetTokenMessage(responseString);
        }

        /// <summary>
        /// Compares only the media type, so 'application/json; charset=utf-8' counts as JSON, while
        /// a missing Content-Type header does not.
        /// </summary>
        private static bool ContentIsJson(HttpResponseMessage response) => response.Content.Headers.ContentType?.MediaType == JsonContentType;

        /// <summary>
        /// Turns JSON parse errors into InvalidOperationException, so callers see a single
        /// exception type for unreadable responses.
        /// </summary>
        private static JObject GetJObjectOrThrow(string json, string exceptionMessage)
        {
            try
            {
                return JObject.Parse(json);
            }
            catch(Newtonsoft.Json.JsonReaderException e)
            {
                throw new InvalidOperationException(exceptionMessage, e);
            }
        }

        private static void ThrowIfNullOrEmpty(string parameter, string parameterName)
        {
            if (string.IsNullOrEmpty(parameter))
            {
                throw new ArgumentException("Value cannot be null or empty.", parameterName);
            }
        }

        private static string GetFailedToGetTokenMessage(string extraDetails) => $"Failed to get access token. {extraDetails}";
    }
}
