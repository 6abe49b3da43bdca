/*
 * Fetches and caches OpenID Connect discovery documents per authority URL. One
 * ConfigurationManager is kept per exact authority string; it retrieves the document from the
 * authority's well-known address and caches it between calls. Failures never escape: they are
 * logged and reported as null, which the validator treats as a non-matching authority.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Protocols;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;

namespace JALMERIX.OpenIDConnect.Token
{
    public class OpenIdConnectConfigurationHelper : IOpenIdConnectConfigurationHelper
    {
        /// <summary>
        /// Keyed by the authority string as passed in, so URLs that differ only by a trailing slash
        /// get separate managers.
        /// </summary>
        private readonly ConcurrentDictionary<string, ConfigurationManager<OpenIdConnectConfiguration>> configurationManagerCache;
        private readonly ILogger logger;

        public OpenIdConnectConfigurationHelper(ILogger logger)
        {
            configurationManagerCache = new ConcurrentDictionary<string, ConfigurationManager<OpenIdConnectConfiguration>>();
            this.logger = logger;
        }

        /// <summary>
        /// Lets the obsolete static helpers supply a dictionary prefilled from their own cache; a
        /// null dictionary is rejected.
        /// </summary>
        internal OpenIdConnectConfigurationHelper(ConcurrentDictionary<string, ConfigurationManager<OpenIdConnectConfiguration>> configurationManagerCache, ILogger logger)
        {
            this.configurationManagerCache = configurationManagerCache ?? throw new ArgumentNullException(nameof(configurationManagerCache));
            this.logger = logger;
        }

        public async Task<OpenIdConnectConfiguration> GetDiscoveryDocumentAsync(string authorityUrl, CancellationToken cancellationToken)
        {
            try
            {
                // Under concurrent first calls the factory may run more than once, but only one
                // manager is stored, and every caller uses that one.
                return await configurationManagerCache.GetOrAdd(authorityUrl, url =>
                {
                    var metaDataAddress = GetMetaDataAddress(url);
                    return new ConfigurationManager<OpenIdConnectConfiguration>(metaDataAddress, new OpenIdConnectConfigurationRetriever());
                }).GetConfigurationAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (InvalidOperationException e)
            {
                // Retrieval errors often arrive wrapped, so the deepest message is logged
                // alongside the full exception.
                var innerMessage = RetrieveTheMostInnerExceptionMessage(e);
                logger?.LogError(e, "Unable to obtain configuration from {Authority}, {InnerExceptionMessage}", authorityUrl, innerMessage);
                return null;
            }
            catch (Exception e)
            {
                logger?.LogError(e, "Get open id connection configuration failed from {Authority}", authorityUrl);
                return null;
            }
        }

        /// <summary>
        /// Follows InnerException to the end. For an outer exception wrapping an IOException that
        /// wraps a SocketException, the SocketException's message is returned.
        /// </summary>
        private static string RetrieveTheMostInnerExceptionMessage(Exception ex)
        {
            if (ex.InnerException != null)
            {
                return RetrieveTheMostInnerExceptionMessage(ex.InnerException);
            }
            return ex.Message;
        }

        private static string GetMetaDataAddress(string authority)
        {
            return $"{authority.TrimEnd('/')}/.well-known/openid-configuration";
        }
    }
}
