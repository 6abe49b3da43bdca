/*
 * One traceroute probe: the TTL sent, the address that replied and any status other than a normal
 * reply.
 */
namespace TalreVan.Common;

using System;
using System.Runtime.Serialization;

[Serializable]
[DataContract]
public class Hop
{
    [DataMember]
    public int TTL { get; set; }
    [DataMember]
    public string? IPAddress { get; set; }
    [DataMember]
    public string? Status { get; set; }

    public override string ToString() => TTL + "-" + IPAddress + (string.IsNullOrEmpty(Status) ? "" : Status);
}
