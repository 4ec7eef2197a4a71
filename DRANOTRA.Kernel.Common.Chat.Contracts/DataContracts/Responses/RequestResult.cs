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
        SessionExpired,

        /// <summary>
        /// The names the front end, the chat service and the endpoint use for the same values.
        /// INITIATING (an IM session that is being set up) counts as success.
        /// </summary>
        Success = Succeeded,
        Ok = Succeeded,
        OK = Succeeded,
        Okay = Succeeded,
        OkaySuccess = Succeeded,
        INITIATING = Succeeded,
        FAILED = Failed,
        OkayFail = Failed,
        EXPIRED = SessionExpired,
        SuccessWithData = SessionExpired
    }
}
