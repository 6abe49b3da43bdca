/*
 * Mutable holder that pairs a discovery configuration manager with a semaphore; the obsolete
 * static helpers use it as their cache value.
 */
using System.Threading;

using Microsoft.IdentityModel.Protocols;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;

namespace JALMERIX.OpenIDConnect.Token.Obsolete
{
    public class ConfigurationManagerWithLock : IConfigurationManagerWithLock
    {
        public ConfigurationManagerWithLock(ConfigurationManager<OpenIdConnectConfiguration> configuration, SemaphoreSlim configurationLock)
        {
            Configuration = configuration;
            ConfigurationLock = configurationLock;
        }

        public ConfigurationManager<OpenIdConnectConfiguration> Configuration { get; set; }

        /// <summary>
        /// Created with one slot by the helpers; the shown code never waits on it.
        /// </summary>
        public SemaphoreSlim ConfigurationLock { get; set; }
    }
}
