/*
 * Holds the TLS protocol versions and cipher suites found on the client, and formats them as two
 * lines of readable text.
 */
namespace TalreVan.Common;

using System;
using System.Runtime.Serialization;

[Serializable]
[DataContract]
public class TLSInfo
{
    [DataMember]
    public string[] AvailableVersions { get; set; } = null!;

    [DataMember]
    public string[] AvailableCipherSuites { get; set; } = null!;

    public override string ToString()
    {
        // An empty array gets an explanatory sentence instead of empty braces; both arrays must be
        // assigned first, since their Length is read here.
        var versionsResult = this.AvailableVersions.Length == 0
            ? "No TLS protocol versions specified in registry. Using default enabled TLS protocol versions of the OS."
            : "Available TLS Protocol Versions: {" + string.Join(", ", this.AvailableVersions) + "}.";
        var cipherSuitesResult = this.AvailableCipherSuites.Length == 0
            ? "No TLS cipher suites found on Client."
            : "Available TLS cipher suites: {" + string.Join(", ", this.AvailableCipherSuites) + "}.";

        // The two lines are joined with CRLF on every platform.
        return versionsResult + "\r\n" + cipherSuitesResult;
    }
}
