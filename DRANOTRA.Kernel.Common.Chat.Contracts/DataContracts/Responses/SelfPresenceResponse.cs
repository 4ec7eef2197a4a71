/*
 * Response that adds an LIContact named Self to the RequestId, result and fail reason of
 * LyncResponse.
 */
namespace DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts.Responses
{
    using System.Runtime.Serialization;

    /// <summary>
    /// The self presence response.
    /// </summary>
    [DataContract]
    public class SelfPresenceResponse : LyncResponse
    {
        [DataMember]
        public LIContact Self { get; set; }
    }
}
