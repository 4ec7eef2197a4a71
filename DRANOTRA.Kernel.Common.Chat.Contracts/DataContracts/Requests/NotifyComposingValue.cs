using System.Runtime.Serialization;

namespace DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts.Requests
{
    [DataContract]
    public enum NotifyComposingValue
    {
        /// <summary>
        /// Idle is 0, so an unset value reads as not composing.
        /// </summary>
        [EnumMember]
        Idle = 0,
        [EnumMember]
        Composing,

        /// <summary>
        /// The name the front end uses for Composing.
        /// </summary>
        True = Composing
    }
}
