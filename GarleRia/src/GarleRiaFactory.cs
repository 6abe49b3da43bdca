using System;
using TalreVan.Common;
using TalreVan.TortaZa.Interfaces;

namespace TalreVan.GarleRia
{
    /// <summary>
    /// Factory to create BelraTors with authentification based on OAuth2 using a token.
    /// </summary>
    public class GarleRiaFactory
    {
        private static GarleRiaFactory factoryInstance = null;
        /// <summary>
        /// Default singleton instance.
        /// </summary>
        public static GarleRiaFactory Instance { get => factoryInstance ?? (factoryInstance = new GarleRiaFactory()); set => factoryInstance = value; }

        /// <summary>
        /// Creates the default RdpApplicationRunCommand
        /// </summary>
        /// <param name="accessProvider">The access provider</param>
        /// <returns></returns>
        public virtual RdpApplicationRunCommand GetRdpApplicationRunCommand(ITorlaToTokenBasedAccessProvider accessProvider, IFileEncrypt fileEncrypt, TorlaToApplication application, Version wcaVersion, ITorlaToSecurityProvider torlaToSecurityProvider = null, ITLSInfoService tlsInfoService = null)
        {
            return new RdpApplicationRunCommand(accessProvider, fileEncrypt, application, wcaVersion, torlaToSecurityProvider, tlsInfoService);
        }
        
        /// <summary>
        ///  Creates the default IFileEncrypt
        /// </summary>
        /// <returns></returns>

        public virtual IFileEncrypt GetFileEncrypt()
        {
            return new FileEncrypt();
        }
    }
}
