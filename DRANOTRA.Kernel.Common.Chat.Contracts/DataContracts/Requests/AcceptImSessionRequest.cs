/*
 * Request to accept an incoming IM call by its CallId: Execute passes itself to the endpoint and
 * returns Succeeded whenever that call returns without throwing.
 */
using System.Runtime.Serialization;
using DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts.Responses;
using DRANOTRA.Kernel.Common.Chat.Contracts.Interfaces;

namespace DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts.Requests
{
    [DataContract]
    public class AcceptImSessionRequest : LyncRequest
    {
        [DataMember]
        public string CallId { get; set; }

        public override LyncResponse Execute(ILiEndpoint endpointWrapper)
        {
            endpointWrapper.AcceptIncomingImCall(this);
            return Succeeded;
        }
    }
}
