/*
 * Contract for the obsolete helpers' cache entries: a discovery configuration manager and a
 * semaphore, both settable.
 */
using System.Threading;

using Microsoft.IdentityModel.Protocols;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;

namespace JALMERIX.OpenIDConnect.Token.Obsolete
{
    public interface IConfigurationManagerWithLock
    {
        public ConfigurationManager<OpenIdConnectConfiguration> Configuration { get; set; }

        public SemaphoreSlim ConfigurationLock { get; set; }
    }
}
