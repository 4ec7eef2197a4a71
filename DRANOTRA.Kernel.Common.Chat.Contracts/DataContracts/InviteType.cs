using System.Runtime.Serialization;

namespace DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts
{
    [DataContract]
    public enum InviteType
    {
        /// <summary>
        /// Values are numbered from 0 in declaration order, so inserting a member shifts every
        /// later value.
        /// </summary>
        [EnumMember]
        IM = 0,
        [EnumMember]
        Conf,
        [EnumMember]
        Tagged,

        /// <summary>
        /// Names the endpoint and the chat service use for these values.
        /// </summary>
        IMSessionInvite = IM,
        CONF = Conf,
        IMConferenceInvite = Conf,
        TAG = Tagged
    }
}
