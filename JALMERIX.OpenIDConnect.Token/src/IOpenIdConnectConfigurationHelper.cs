/*
 * Contract for fetching an authority URL's OpenID Connect discovery document, which the validator
 * uses to match token issuers.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;

namespace JALMERIX.OpenIDConnect.Token
{
    public interface IOpenIdConnectConfigurationHelper
    {
        Task<OpenIdConnectConfiguration> GetDiscoveryDocumentAsync(string authorityUrl, CancellationToken cancellationToken);
    }
}
