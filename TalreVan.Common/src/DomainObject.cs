/*
 * Base class for a name with optional DNS and NetBIOS domains that compares by value, so equal
 * objects match in hashed collections.
 */
namespace TalreVan.Common
{
    public class DomainObject
    {
        public DomainObject(string name, string? domain = null, string? netBiosDomain = null)
        {
            Name = name;
            Domain = domain;
            NetBiosDomain = netBiosDomain;
        }

        public string Name { get; }
        public string? Domain { get; }
        public string? NetBiosDomain { get; }

        public override bool Equals(object? obj)
        {
            if(obj is DomainObject domainObject)
            {
                // Strings compare ordinally and case-sensitively, so "PC1" and "pc1" differ, and a
                // null domain does not equal an empty one.
                return domainObject.Name == this.Name && domainObject.Domain == this.Domain&& domainObject.NetBiosDomain == this.NetBiosDomain;
            }
            return false;
        }

        public override int GetHashCode()
        {
            // Null domains hash as empty strings, so objects that are equal still get equal
            // hashes.
            return this.Name.GetHashCode() ^ (this.Domain ?? string.Empty).GetHashCode() ^ (this.NetBiosDomain ?? string.Empty).GetHashCode();
        }
    }
}
