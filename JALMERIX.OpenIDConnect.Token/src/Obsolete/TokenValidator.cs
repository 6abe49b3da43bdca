/*
 * Static validation entry points for older callers, backed by the caller's cache of configuration
 * managers. Each call ensures the authority has a cache entry, copies the managers into a new
 * dictionary and runs OAuthClientTokenValidator with that single authority. ReadJwtToken parses a
 * token without validating it.
 */
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Protocols;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace JALMERIX.OpenIDConnect.Token.Obsolete
{
    [Obsolete("Instantiate the object OAuthClientTokenValidator instead.")]
    public static class TokenValidator
    {
        public static async Task<JwtSecurityToken> ValidateAccessToken(string authority, string audience, string accessToken, ConcurrentDictionary<string, IConfigurationManagerWithLock> configurationManagerCache, ILogger logger, CancellationToken cancellationToken)
        {
            // Adding the entry before copying lets the copied dictionary reuse the cached manager;
            // the returned pair and its semaphore are unused.
            var _ = GetConfigurationLockPair(authority, configurationManagerCache);

            // The copy is rebuilt on every call, so managers created inside the helper for other
            // keys are not kept in the caller's cache.
            var tokenValidator = new JALMERIX.OpenIDConnect.Token.OAuthClientTokenValidator(new JALMERIX.OpenIDConnect.Token.OpenIdConnectConfigurationHelper(ConvertDictionary(configurationManagerCache), logger), logger);
            return await tokenValidator.ValidateAccessTokenAsync(new [] { authority }, audience, accessToken, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Performs exactly the same checks as ValidateAccessToken, with the accessToken argument
        /// holding the identity token.
        /// </summary>
        public static async Task<JwtSecurityToken> ValidateIdentityToken(string authority, string audience, string accessToken, ConcurrentDictionary<string, IConfigurationManagerWithLock> configurationManagerCache, ILogger logger, CancellationToken cancellationToken)
        {
            return await ValidateAccessToken(authority, audience, accessToken, configurationManagerCache, logger, cancellationToken);
        }

        private static ConcurrentDictionary<string, ConfigurationManager<OpenIdConnectConfiguration>> ConvertDictionary(ConcurrentDictionary<string, IConfigurationManagerWithLock> oldDict)
            => new(oldDict.Select(item => new KeyValuePair<string, ConfigurationManager<OpenIdConnectConfiguration>>(item.Key, item.Value.Configuration)));

        private static IConfigurationManagerWithLock GetConfigurationLockPair(string authority, ConcurrentDictionary<string, IConfigurationManagerWithLock> configurationManagerCache)
        {
            return configurationManagerCache.GetOrAdd(authority, key =>
            {
                // Same address rule as the discovery helper: a trailing slash on the authority is
                // dropped before the well-known path is appended.
                var metaDataAddress = $"{key.TrimEnd('/')}/.well-known/openid-configuration";
                return new ConfigurationManagerWithLock
                    (new ConfigurationManager<OpenIdConnectConfiguration>(metaDataAddress, new OpenIdConnectConfigurationRetriever()), new SemaphoreSlim(1, 1));
            });
        }

        /// <summary>
        /// Returns null instead of throwing when the string is not a readable JWT or parsing raises
        /// ArgumentException, which is logged when a logger is given. The signature is not checked.
        /// </summary>
        public static JwtSecurityToken ReadJwtToken(string token, ILogger logger)
        {
            var securityTokenHandler = new JwtSecurityTokenHandler();
            try
            {
                if (securityTokenHandler.CanReadToken(token))
                {
                    return securityTokenHandler.ReadJwtToken(token);
                }
            }
            catch (ArgumentException argEx)
            {
                logger?.LogError(argEx, "Failed to read JWT token");
            }
            
            return null;
        }
    }
}
