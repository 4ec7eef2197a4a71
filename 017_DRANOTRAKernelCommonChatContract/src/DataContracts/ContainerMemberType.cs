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
        Federated
    }
}
