namespace DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts.Responses
{
    #region

    using System.Collections.Generic;
    using System.Runtime.Serialization;

    using DRANOTRA.Kernel.Common.Chat.Contracts;

    #endregion
    /// <summary>
    /// Data base contract resulting from a action request
    /// </summary>
    [DataContract]
    [KnownType(typeof(InitiateImSessionResponse))]
    [KnownType(typeof(ConversationUpdateResponse))]
    [KnownType(typeof(SelfPresenceResponse))]
    [KnownType(typeof(CallForwardingSettingsResponse))]
    [KnownType(typeof(GetContactsInGroupResponse))]
    [KnownType(typeof(InitiateSessionResponse))]
    [KnownType(typeof(QueryPresenceExplicitResponse))]
    [KnownType(typeof(GetGroupsResponse))]
    public class LyncResponse
    {
        #region datamembers

        /// <summary>
        /// The request ID that this is a response to
        /// </summary>
        [DataMember]
        public string RequestId { get; set; }

        /// <summary>
        /// Whether the request succeeded
        /// </summary>
        [DataMember]
        public RequestResult RequestOkay { get; set; }

        /// <summary>
        /// Relevant information on why the request failed, where applicable
        /// </summary>
        [DataMember]
        public string FailReason { get; set; }

        #endregion

        #region constructors

        /// <summary>
        /// Parameterless constructor for callers that fill the members afterwards; RequestOkay is
        /// left at its default value and FailReason stays null.
        /// </summary>
        public LyncResponse()
        {

        }

        /// <summary>
        /// Copies the request identifier so the caller can match this response to its request;
        /// FailReason is not set here.
        /// </summary>
        public LyncResponse(string requestId, RequestResult result)
        {
            this.RequestId = requestId;
            this.RequestOkay = result;
        }

        /// <summary>
        /// Reads RequestID from the request, so a null request throws NullReferenceException here
        /// rather than producing an unmatched response.
        /// </summary>
        public LyncResponse(Contracts.DataContracts.Requests.LyncRequest request, RequestResult result)
        {
            this.RequestId = request.RequestID;
            this.RequestOkay = result;
        }

        #endregion
    }
    
    /// <summary>
    /// Carries the group list back to the caller; it is registered as a known type on LyncResponse
    /// so it can travel where the base type is declared.
    /// </summary>
    [DataContract]
    public class GetGroupsResponse : LyncResponse
    {
        /// <summary>
        /// Null unless the code that builds this response sets it.
        /// </summary>
        [DataMember]
        public List<LIContactGroup> Groups { get; set; }
    }
}
