/*
 * Data contract that holds the same user and machine fields as UserInfo, the traceroute fields of
 * TraceRoute and the two TLS lists of TLSInfo flattened into a single object, plus version strings
 * of client components.
 */
namespace TalreVan.Common;

using System.Collections.Generic;
using System;
using System.Runtime.Serialization;

[Serializable]
[DataContract]
public class LogUserInfoPayload
{
    [DataMember]
    public string? UserName { get; set; }

    [DataMember]
    public string? WindowsUserName { get; set; }

    [DataMember]
    public string? ClientHostName { get; set; }

    [DataMember]
    public string? ActiveDirectoryDomain { get; set; }

    [DataMember]
    public string? PublicIPAddress { get; set; }

    [DataMember]
    public string? MACAddress { get; set; }

    [DataMember]
    public string? TraceRouteHostname { get; set; }

    [DataMember]
    public IEnumerable<Hop>? TraceRouteHops { get; set; }

    /// <summary>
    /// Matches TraceRoute.RTT: the Ping round-trip time in milliseconds of the probe that reached
    /// the host, or 0 if none did.
    /// </summary>
    [DataMember]
    public long TraceRouteRTT { get; set; }

    [DataMember]
    public string[]? AvailableTLSVersions { get; set; }

    [DataMember]
    public string[]? AvailableTLSCipherSuites { get; set; }

    /// <summary>
    /// These four are declared non-nullable but start as null through null!, so they stay null
    /// until they are assigned.
    /// </summary>
    [DataMember]
    public string RDGClientTransport { get; set; } = null!;
    [DataMember]
    public string OSVersion { get; set; } = null!;
    [DataMember]
    public string RDPVersion { get; set; } = null!;
    [DataMember]
    public string WCAVersion { get; set; } = null!;
    [DataMember]
    public string? AppManagerVersion { get; set; }

    [DataMember]
    public string? RdsPerMachineVersion { get; set; }

    [DataMember]
    public string? RdsPerUserVersion { get; set; }

    [DataMember]
    public string? WCAClientPerUserVersion { get; set; }
}
