using System.Runtime.Serialization;

namespace DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts.Requests
{
    [DataContract]
    public enum UpdateContactType
    {
        /// <summary>
        /// Add is 0, so a request that leaves this unset adds.
        /// </summary>
        [EnumMember]
        Add = 0,
        [EnumMember]
        Remove,

        /// <summary>
        /// Names the endpoint and the front end use for these values.
        /// </summary>
        ADD_GROUP = Add,
        REMOVE_GROUP = Remove,
        RemoveContactFromgroup = Remove
    }
}
