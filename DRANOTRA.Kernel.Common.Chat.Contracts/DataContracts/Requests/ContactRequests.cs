/*
 * Declares two request contracts that forward themselves to the endpoint: one updates a contact
 * group, and the other ends an instant-message session identified by a call id. Each Execute
 * passes the whole request object on and returns Succeeded unless the endpoint throws.
 */
using System.Runtime.Serialization;
using System.ServiceModel;
using DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts.Responses;
using DRANOTRA.Kernel.Common.Chat.Contracts.Interfaces;

namespace DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts.Requests
{
    [DataContract]
    public class UpdateContactGroupRequest : LyncRequest
    {
        [DataMember]
        public LIContactGroup Group { get; set; }

        public override LyncResponse Execute(ILiEndpoint endpointWrapper)
        {
            endpointWrapper.UpdateContactGroup(this);
            return Succeeded;
        }
    }

    [DataContract]
    public class TerminateSessionRequest : LyncRequest
    {
        [DataMember]
        public string CallId { get; set; }

        public override LyncResponse Execute(ILiEndpoint endpointWrapper)
        {
            endpointWrapper.TerminateImSession(this);
            return Succeeded;
        }
    }
}
