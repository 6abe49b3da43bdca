using System.IdentityModel.Tokens.Jwt;
using System.Threading;
using System.Threading.Tasks;

namespace JALMERIX.OpenIDConnect.Token
{
    public interface IOAuthClientTokenValidator
    {
        /// <summary>
        /// Validates the given access token by calling authority urls to get issuer until a matched issuer is found.
        /// </summary>
        /// <param name="authorityUrls">The authority urls.</param>
        /// <param name="audience">The audience.</param>
        /// <param name="accessToken">The access token.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>A JwtSecurityToken if validation succeeded</returns>
        public Task<JwtSecurityToken> ValidateAccessTokenAsync(string[] authorityUrls, string audience, string accessToken, CancellationToken cancellationToken);
    }
}
