/*
 * Static facade for older callers that supplies discovery documents from a caller-owned cache of
 * configuration managers paired with semaphores. Each call ensures the authority has a cache
 * entry, copies the managers into a plain dictionary and delegates to a new
 * OpenIdConnectConfigurationHelper.
 */
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Protocols;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace JALMERIX.OpenIDConnect.Token.Obsolete
{
    [Obsolete("Instantiate the object OpenIdConnectConfigurationHelper instead.")]
    public static class ConfigurationHelper
    {
        /// <summary>
        /// Created with concurrency level 1 and initial capacity 0. GetDiscoveryDocument uses
        /// whatever cache is passed to it, which need not be this one.
        /// </summary>
        public static ConcurrentDictionary<string, IConfigurationManagerWithLock> ConfigurationManagerCache { get; } = new(1, 0);

        public static void ClearConfigurationCache()
        {
            ConfigurationManagerCache.Clear();
        }

        public static async Task<OpenIdConnectConfiguration> GetDiscoveryDocument(string authority, ConcurrentDictionary<string, IConfigurationManagerWithLock> configurationManagerCache, ILogger logger, CancellationToken cancellationToken)
        {
            // Adds the authority's entry before the copy below, so the helper reuses this manager
            // and its cached configuration instead of creating one that would be lost with the
            // copy. The semaphore is not used.
            var _ = GetConfigurationLockPair(authority, configurationManagerCache);
            var openIdConnectConfigurationHelper = new JALMERIX.OpenIDConnect.Token.OpenIdConnectConfigurationHelper(ConvertDictionary(configurationManagerCache), logger);
            return await openIdConnectConfigurationHelper.GetDiscoveryDocumentAsync(authority, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Builds a new dictionary, so entries added to it later do not reach the original cache,
        /// while the manager objects themselves are shared.
        /// </summary>
        private static ConcurrentDictionary<string, ConfigurationManager<OpenIdConnectConfiguration>> ConvertDictionary(ConcurrentDictionary<string, IConfigurationManagerWithLock> oldDict) 
            => new (oldDict.Select(item => new KeyValuePair<string, ConfigurationManager<OpenIdConnectConfiguration>>(item.Key, item.Value.Configuration)));

        private static IConfigurationManagerWithLock GetConfigurationLockPair(string authority, ConcurrentDictionary<string, IConfigurationManagerWithLock> configurationManagerCache)
        {
            return configurationManagerCache.GetOrAdd(authority, key =>
            {
                // A trailing slash is removed, so 'x/' and 'x' both map to
                // 'x/.well-known/openid-configuration', though they remain separate cache keys.
                var metaDataAddress = $"{key.TrimEnd('/')}/.well-known/openid-configuration";
                return new ConfigurationManagerWithLock
                    (new ConfigurationManager<OpenIdConnectConfiguration>(metaDataAddress, new OpenIdConnectConfigurationRetriever()), new SemaphoreSlim(1, 1));
            });
        }
    }
}
