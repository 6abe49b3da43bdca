/*
 * Splits user names of the forms name@domain, NETBIOS\name or a bare name into their parts and
 * formats them back. The @ form fills Domain, the backslash form fills NetBiosDomain, and a bare
 * name takes the optional default domain.
 */
using System;
using System.Security.Principal;

namespace TalreVan.Common
{
    public class UserOnDomain : DomainObject
    {
        public static UserOnDomain Parse(string username, string? defaultDomain = null)
        {
            var name = username;
            string? netBiosDomain = null;
            string? domain = null;

            // A null or empty username becomes the name as it is, with no domains.
            if (!string.IsNullOrEmpty(username))
            {
                //exo login name format - name@domain
                var indexOfDelimiter = username!.IndexOf('@');
                if (indexOfDelimiter >= 0)
                {
                    name = username.Substring(0, indexOfDelimiter);
                    domain = username.Substring(indexOfDelimiter + 1);
                }
                else
                {
                    indexOfDelimiter = username.IndexOf('\\');
                    if (indexOfDelimiter >= 0)
                    {
                        name = username.Substring(indexOfDelimiter + 1);
                        netBiosDomain = username.Substring(0, indexOfDelimiter);
                    }
                    else
                    {
                        // Only a bare name takes the default: Parse("bob", "corp.com") gives
                        // Domain "corp.com", and with no default Domain stays null.
                        domain = defaultDomain;
                    }
                }
            }

            return new UserOnDomain(name, domain, netBiosDomain);
        }

        /// <summary>
        /// Private, so instances come only from Parse.
        /// </summary>
        private UserOnDomain(string name, string? domain, string? netBiosDomain) : base(name, domain, netBiosDomain) { }

        public override string ToString() => this.ToString(null);

        /// <summary>
        /// Domain comes before NetBiosDomain, and defaultDomain is used only when both are empty,
        /// so a parsed "CORP\bob" formats as "CORP\bob" even when a default is given.
        /// </summary>
        public string ToString(string? defaultDomain)
        {
            if (!string.IsNullOrEmpty(this.Domain))
            {
                return this.Name + "@" + this.Domain;
            }
            else if (!string.IsNullOrEmpty(this.NetBiosDomain))
            {
                return this.NetBiosDomain + @"\" + this.Name;
            }
            else if (!string.IsNullOrEmpty(defaultDomain))
            {
                return this.Name + @"@" + defaultDomain;
            }
            else
            {
                return this.Name;
            }
        }
    }
}
