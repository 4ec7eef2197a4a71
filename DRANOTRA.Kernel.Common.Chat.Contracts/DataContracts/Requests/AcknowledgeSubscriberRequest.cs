/*
 * Request to acknowledge a subscriber by SIP uri: Execute passes itself to the endpoint's
 * AcknowledgeSubscriber and returns Succeeded whenever that call returns without throwing.
 */
using System.Runtime.Serialization;
using DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts.Responses;
using DRANOTRA.Kernel.Common.Chat.Contracts.Interfaces;

namespace DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts.Requests
{
    [DataContract]
    public class AcknowledgeSubscriberRequest : LyncRequest
    {
        [DataMember]
        public string SIPUri { get; set; }

        public override LyncResponse Execute(ILiEndpoint endpointWrapper)
        {
            endpointWrapper.AcknowledgeSubscriber(this);
            return Succeeded;
        }
    }
}
