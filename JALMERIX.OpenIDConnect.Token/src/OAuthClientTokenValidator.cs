/*
 * Validates a JWT access token against the first configured authority whose discovery document
 * advertises the token's issuer. The token is first read without verification, only to learn its
 * issuer. Discovery documents are then fetched in order through the configuration helper. The
 * matching document's issuer and signing keys drive full signature, lifetime, issuer and audience
 * validation. Every failure leaves as ValidateTokenException, and other exceptions are wrapped so
 * their kind can be inspected through the inner exception.
 */
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.IdentityModel.Tokens;
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Threading;
using System.Threading.Tasks;

namespace JALMERIX.OpenIDConnect.Token
{
    public class OAuthClientTokenValidator : IOAuthClientTokenValidator
    {
        private readonly IOpenIdConnectConfigurationHelper configurationHelper;
        private readonly ILogger logger;

        //Avoid the edge-timing issue in case the access token expires exactly at the time we request resource for the same token
        private const int TokenExpiryToleranceInMinutes = 2;

        public OAuthClientTokenValidator(IOpenIdConnectConfigurationHelper openIdConnectConfigurationHelper, ILogger logger)
        {
            configurationHelper = openIdConnectConfigurationHelper ?? throw new ArgumentNullException(nameof(openIdConnectConfigurationHelper));
            // Logger may be null, and every log call uses the null-conditional operator.
            this.logger = logger;
        }

        public async Task<JwtSecurityToken> ValidateAccessTokenAsync(string[] authorityUrls, string audience, string accessToken, CancellationToken cancellationToken)
        {
            try
            {
                var tokenHandler = new JwtSecurityTokenHandler();
                // Reading here does not check the signature; it only exposes the unverified iss
                // claim used to pick an authority.
                if (!tokenHandler.CanReadToken(accessToken))
                {
                    throw new ValidateTokenException("Invalid access token format.");
                }
                var token = tokenHandler.ReadJwtToken(accessToken);

                OpenIdConnectConfiguration configuration = null;

                // Authorities are tried in array order, and fetching stops at the first exact,
                // case-sensitive issuer match. Authorities whose document could not be loaded come
                // back as null and are skipped.
                foreach (var authorityUrl in authorityUrls)
                {
                    var c = await configurationHelper.GetDiscoveryDocumentAsync(authorityUrl, cancellationToken).ConfigureAwait(false);
                    if (c != null && c.Issuer == token.Issuer)
                    {
                        configuration = c;
                        break;
                    }
                }

                if (configuration == null)
                {
                    logger?.LogError("Unable to verify the token with issuer '{Issuer}' by authority url(s) '{AuthorityUrls}'", token.Issuer, string.Join(",", authorityUrls));
                    throw new ValidateTokenException($"Unable to verify the token with issuer '{token.Issuer}'");
                }

                // Expiration must be present and the token must be signed by one of the discovery
                // document's keys. Lifetime checks allow two minutes of clock skew, so a token
                // whose exp passed 90 seconds ago is still accepted.
                var validationParams = new TokenValidationParameters()
                {
                    RequireExpirationTime = true,
                    RequireSignedTokens = true,
                    ValidateLifetime = true,
                    ValidateIssuer = true,
                    ValidateAudience = true,
                    ValidateIssuerSigningKey = true,
                    ValidIssuer = configuration.Issuer,
                    ValidAudience = audience,
                    IssuerSigningKeys = configuration.SigningKeys,
                    ClockSkew = TimeSpan.FromMinutes(TokenExpiryToleranceInMinutes)
                };

                tokenHandler.ValidateToken(accessToken, validationParams, out var securityToken);

                // ValidateToken throws on any failed check, so reaching this line means the token
                // passed.
                return securityToken as JwtSecurityToken;
            }
            catch (Exception e) when (e is not ValidateTokenException)
            {
                // ValidateTokenException instances thrown above bypass this handler. Anything
                // else, including failures from ValidateToken, is logged at information level and
                // rewrapped with its message kept.
                logger?.LogInformation(e, "Failed to validate access token.");
                throw new ValidateTokenException(e.Message, e);
            }
        }

    }
}
