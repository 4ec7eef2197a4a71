using System;
using System.Runtime.Serialization;

namespace DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts
{
    [DataContract]
    public enum ContainerMemberType
    {
        /// <summary>
        /// Uri names a single member. The other values name whole audiences instead of a URI.
        /// </summary>
        [EnumMember]
        Uri = 0,
        [EnumMember]
        Everyone,
        [EnumMember]
        Domain,
        [EnumMember]
        SameEnterprise,
        [EnumMember]
        PublicCloud,
        [EnumMember]
        Federated,

        /// <summary>
        /// Names the endpoint uses for these values: USERS is a single uri, OUTLOOK, INTERNAL,
        /// REMOTEFEDERATED and FEDERATED are the source networks.
        /// </summary>
        USERS = Uri,
        DOMAIN = Domain,
        OUTLOOK = Everyone,
        INTERNAL = SameEnterprise,
        REMOTEFEDERATED = PublicCloud,
        FEDERATED = Federated
    }
}
