/*
 * Declares requests for presence subscription and queries, click-to-call, contact updates and
 * declining an instant-message invitation. A request with an Execute override hands itself to one
 * ILiEndpoint method and returns Succeeded. For QueryPresenceExplicitRequest this means the
 * contact list the endpoint returns is not passed on by Execute. EstablishClickToCallRequest only
 * carries data.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.ServiceModel;
using DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts.Responses;
using DRANOTRA.Kernel.Common.Chat.Contracts.Interfaces;

namespace DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts.Requests
{
    #region IM (InstantMessage) Session Contracts

    [DataContract]
    public class SubscribeToPresenceRequest : LyncRequest
    {
        [DataMember]
        public List<string> Uris { get; set; }

        public override LyncResponse Execute(ILiEndpoint endpointWrapper)
        {
            endpointWrapper.SubscribeToPresence(this);
            return Succeeded;
        }
    }

    /// <summary>
    /// KnownType names List&lt;string&gt;, the concrete type behind Uris, for the serializer.
    /// </summary>
    [KnownType(typeof(List<string>))]
    [DataContract]
    public class QueryPresenceExplicitRequest : LyncRequest
    {
        [DataMember]
        public List<string> Uris { get; set; }

        /// <summary>
        /// The List&lt;LIContact&gt; returned by QueryPresenceExplicit is ignored here; the caller
        /// receives only Succeeded.
        /// </summary>
        public override LyncResponse Execute(ILiEndpoint endpointWrapper)
        {
            endpointWrapper.QueryPresenceExplicit(this);
            return Succeeded;
        }
    }

    [DataContract]
    public class EstablishClickToCallRequest : LyncRequest
    {
        [DataMember]
        public string CallBackPhoneNumber { get; set; }

        [DataMember]
        public string DestinationUri { get; set; }
    }
    #endregion

    #region Contact

    [DataContract]
    public class UpdateContactRequest : LyncRequest
    {
        [DataMember]
        public LIContact Contact { get; set; }

        /// <summary>
        /// Sent together with Contact in the same request, so UpdateContact receives both the
        /// contact and the kind of update.
        /// </summary>
        [DataMember]
        public UpdateContactType UpdateAction { get; set; }

        public override LyncResponse Execute(ILiEndpoint endpointWrapper)
        {
            endpointWrapper.UpdateContact(this);
            return Succeeded;
        }
    }
    #endregion

    [DataContract]
    public class DeclineIMRequest : LyncRequest
    {
        [DataMember]
        public string CallId { get; set; }

        /// <summary>
        /// Only the request travels to the endpoint, with CallId inside it naming the invitation to
        /// decline.
        /// </summary>
        public override LyncResponse Execute(ILiEndpoint endpointWrapper)
        {
            endpointWrapper.DeclineIMRequest(this);
            return Succeeded;
        }
    }
}
