/*
 * Request carrying a contact's SipUri and an array of group ids for the endpoint's
 * SetContactToGroup; Execute passes the whole request there and returns Succeeded whenever that
 * call returns without throwing.
 */
using System.Runtime.Serialization;
using DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts.Responses;
using DRANOTRA.Kernel.Common.Chat.Contracts.Interfaces;

namespace DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts.Requests
{
    /// <summary>
    /// Setting Contact to Group Request
    /// </summary>
    [DataContract]
    public class SetContactToGroupRequest : LyncRequest
    {
        [DataMember]
        public string SipUri { get; set; }

        [DataMember]
        public int[] GroupIds { get; set; }

        public override LyncResponse Execute(ILiEndpoint endpointWrapper)
        {
            endpointWrapper.SetContactToGroup(this);
            return Succeeded;
        }
    }
}
