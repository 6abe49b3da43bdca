/*
 * Data contract that names a user and their client machine: login and Windows names, host name,
 * directory domain, public IP and MAC address.
 */
namespace TalreVan.Common;

using System;
using System.Runtime.Serialization;

[Serializable]
[DataContract]
public class UserInfo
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
}
