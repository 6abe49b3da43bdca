/*
 * Sets up an OIDC login provider for the Azure server type. It takes the server URL and client ID
 * from settings, and its scopes are offline_access, openid and the client ID itself. A domain hint
 * is always requested. The hint comes from a "-domainhint:" command-line argument if one is
 * present; otherwise it is the fixed value "Azure" when the configured client type GUID differs
 * from ProdWCAGUID, and otherwise it comes from RegistryUtils. The command-line value is read once
 * and cached, and GetBasePath also appends it to the base path when it holds only letters, digits
 * and underscores.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using JALMERIX.OpenIDConnect.Login;
using TalreVan.TortaZa;
using TalreVan.GarleRia.Properties;

namespace TalreVan.GarleRia
{
    internal class AzureOidcLoginProvider : OidcLoginProvider
    {
        /// <summary>
        /// Cached result of GetCommandLineDomainHint, which never returns null, so after the first
        /// read this holds either the trimmed hint or an empty string.
        /// </summary>
        private string commandLineDomainHint;
        /// <summary>
        /// A separate flag means an empty result is cached too, so the arguments are scanned only
        /// once rather than on every read of CommandLineDomainHint.
        /// </summary>
        private bool commandLineDomainHintInitialized;

        private const string ProdWCAGUID = "0437389d-8b38-4ef7-b07f-85f5bc301897";

        public AzureOidcLoginProvider()
        {
        }

        public AzureOidcLoginProvider(IFileEncrypt fileEncrypt) : base(fileEncrypt)
        {
        }

        protected override OIDCLoginRequestMessage.OIDCServer OIDCServerType =>
            OIDCLoginRequestMessage.OIDCServer.Azure;

        protected override string OIDCServerUrl => Settings.Default.AzureOIDCUrl;
        protected override string OIDCClientID => Settings.Default.AzureClientID;

        protected override string[] Scopes => new[]
        {
            "offline_access", "openid",
            OIDCClientID,
        };

        protected override bool NeedDomainHint => true;

        protected override string GetDomainHint()
        {
            if (!string.IsNullOrEmpty(CommandLineDomainHint))
            {
                // If domainhint is specified in the command line, we'll use it.
                return CommandLineDomainHint;
            }

            // Reached only when no command-line hint exists. Any client type GUID other than
            // ProdWCAGUID gets the fixed hint, so RegistryUtils is consulted only when the two
            // match.
            if (Settings.Default.WCAClientTypeGUID != ProdWCAGUID)
            {
                return "Azure";
            }

            return RegistryUtils.GetDomainHint();
        }

        private string CommandLineDomainHint
        {
            get
            {
                if (!commandLineDomainHintInitialized)
                {
                    commandLineDomainHint = GetCommandLineDomainHint();
                    commandLineDomainHintInitialized = true;
                }

                return commandLineDomainHint;
            }
        }

        private static string GetCommandLineDomainHint()
        {
            try
            {
                var args = SystemFunctions.Instance.GetCommandLineArgs();
                // The prefix match ignores case and the first matching argument wins, so
                // "-DomainHint:abc" is accepted.
                var domainHintArgument = args.FirstOrDefault(arg => arg.StartsWith("-domainhint:", StringComparison.InvariantCultureIgnoreCase));
                if (!string.IsNullOrEmpty(domainHintArgument))
                {
                    // Only the segment after the first colon is kept and trimmed. For example
                    // "-domainhint: abc " gives "abc", "-domainhint:a:b" gives "a", and
                    // "-domainhint:" gives an empty string.
                    return domainHintArgument.Split(':')[1].Trim();
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged and falls through to the empty string, which GetDomainHint
                // and GetBasePath treat as no hint.
                ConnectionInfo.Instance.Log($"Get CommandLine DomainHint failed, {ex.Message}");
            }

            return string.Empty;
        }

        protected override string[] GetBasePath()
        {
            var basePath = base.GetBasePath();
            // A hint such as "abc.def" still serves as the domain hint but fails this pattern, so
            // the base path is returned unchanged.
            if (!string.IsNullOrEmpty(CommandLineDomainHint) &&
                Regex.IsMatch(CommandLineDomainHint, @"^[a-zA-Z0-9_]+$"))
            {
                basePath = basePath.Append(CommandLineDomainHint).ToArray();
            }

            return basePath;
        }
    }
}
