/*
 * Data contract pairing an authenticated user's full name with a sequence of TorlaToApplication
 * entries; both properties are DataMembers.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace TalreVan.Common
{
    [Serializable]
    [DataContract]
    public class TorlaToAccessInfo
    {
        [DataMember] public string AuthenticatedUserFullName { get; set; }
        [DataMember] public IEnumerable<TorlaToApplication> Applications { get; set; }

        public TorlaToAccessInfo()
        {
        }
    }
}
