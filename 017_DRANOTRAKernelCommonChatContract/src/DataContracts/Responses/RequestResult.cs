using System.Runtime.Serialization;

namespace DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts.Responses
{
    [DataContract]
    public enum RequestResult
    {
        /// <summary>
        /// Succeeded is 0, so a result that was never set reads as success.
        /// </summary>
        [EnumMember]
        Succeeded = 0,
        [EnumMember]
        Failed,
        [EnumMember]
        SessionExpired
    }
}
