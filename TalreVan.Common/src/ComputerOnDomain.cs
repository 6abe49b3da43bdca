/*
 * Holds a computer name split into host name and domain, and joins the two back with a dot.
 */
namespace TalreVan.Common;

public class ComputerOnDomain : DomainObject
{
    public static ComputerOnDomain Parse(string computerName)
    {
        // Only the first dot splits: "pc1.corp.example" gives name "pc1" and domain
        // "corp.example", and a name with no dot gets a null domain.
        var parts = computerName.Split( ['.'], 2);
        return new ComputerOnDomain(parts[0], parts.Length > 1 ? parts[1] : null);
    }

    public ComputerOnDomain(string name, string? domain) : base(name, domain) { }

    public override string ToString() => this.Name + (!string.IsNullOrEmpty(this.Domain) ? "." + this.Domain : string.Empty);
}
