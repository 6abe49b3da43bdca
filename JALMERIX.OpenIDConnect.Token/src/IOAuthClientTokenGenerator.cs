using System;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

namespace JALMERIX.OpenIDConnect.Token
{
    public interface IOAuthClientTokenGenerator
    {
        /// <summary>
        /// Gets a client access token by posting a signed client assertion to the token endpoint.
        /// </summary>
        /// <returns>Client Access_token</returns>
        /// <exception cref="InvalidOperationException">Thrown when reponse status is not success</exception>
        /// <exception cref="ArgumentException">Thrown when tokenEndpoint or clientId or audience is null or empty</exception>
        /// <exception cref="ArgumentNullException">Thrown when privateKey or certificate is null</exception>
        Task<string> GetClientAccessTokenAsync(string tokenEndpoint, RSA privateKey, X509Certificate2 certificate, string clientId, string audience, CancellationToken cancellationToken);
    }
}
