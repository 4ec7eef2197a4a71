/*
 * Pairs a response carrying the latest conversation updates with the request that sends an instant
 * message. SendMessageRequest.Execute hands the whole request to the endpoint's SendMessage and
 * returns Succeeded. Delivery problems therefore reach the caller only as exceptions.
 */
using System.Runtime.Serialization;
using System.ServiceModel;
using DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts.Responses;
using DRANOTRA.Kernel.Common.Chat.Contracts.Interfaces;

namespace DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts.Responses
{
    [DataContract]
    public class ConversationUpdateResponse : LyncResponse
    {
        [DataMember]
        public Conversationupdate CurrentUpdates { get; set; }
    }
}

namespace DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts.Requests
{
    [DataContract]
    public class SendMessageRequest : LyncRequest
    {
        [DataMember]
        public string CallId { get; set; }

        /// <summary>
        /// The message travels inside the request with the CallId, so the endpoint gets both in one
        /// object.
        /// </summary>
        [DataMember]
        public IMMessage Message { get; set; }

        public override LyncResponse Execute(ILiEndpoint endpointWrapper)
        {
            endpointWrapper.SendMessage(this);
            return Succeeded;
        }
    }
}
