/*
 * Pairs a client IP address with a signature, and writes the signature through ByteArrayConverter
 * as a JSON number array.
 */
namespace TalreVan.Common;

using System;
using System.Runtime.Serialization;
using System.Text.Json.Serialization;

[Serializable]
[DataContract]
public class ClientIPAddressResult
{
    [DataMember]
    public string? ClientIPAddress { get; set; }

    [DataMember]
    [JsonConverter(typeof(ByteArrayConverter))]
    public byte[]? Signature { get; set; }
}
