/*
 * Traces the route to a host by pinging it with rising TTLs, records a Hop for each probe and
 * keeps the round-trip time of the reply that reaches the host.
 */
namespace TalreVan.Common;

using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Runtime.Serialization;

[Serializable]
[DataContract]
public class TraceRoute
{
    [DataMember]
    public string? Hostname { get; set; }
    [DataMember]
    public IEnumerable<Hop> Hops { get; set; } = null!;
    [DataMember]
    public long RTT { get; set; }

    public static TraceRoute GetTraceRoute(string hostNameOrAddress)
    {
        var trace = new TraceRoute();
        trace.Hostname = hostNameOrAddress;
        var hops = new List<Hop>();
        trace.Hops = hops;

        using var pinger = new Ping();
        // TTLs 1 to 59 are tried, so a host that never answers yields 59 hops and an RTT of 0.
        for (var i = 1; i < 60; i++)
        {
            // An empty payload, a 2000 ms timeout and the don't-fragment flag set.
            var reply = pinger.Send(hostNameOrAddress, 2000, new byte[0], new PingOptions(i, true));
            // TtlExpired is the normal reply from a router on the way, so like Success it leaves
            // Status empty; a null address is stored as an empty string.
            hops.Add(new Hop() { TTL = i, IPAddress = reply.Address == null ? string.Empty : reply.Address.ToString(), Status = (reply.Status == IPStatus.Success) || reply.Status == IPStatus.TtlExpired ? string.Empty : reply.Status.ToString() });
            if (reply.Status == IPStatus.Success)
            {
                trace.RTT = reply.RoundtripTime;
                break;
            }
        }

        return trace;
    }
    public override string ToString()
    {
        return this.Hostname + "=" + string.Join(";", this.Hops) + "(" + this.RTT + ")";
    }
}
