namespace DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts.Requests
{
    #region

    using System.Runtime.Serialization;

    using DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts.Responses;
    using DRANOTRA.Kernel.Common.Chat.Contracts.Interfaces;


    #endregion

    /// <summary>
    /// Base request that would access our methods available within the lync client.
    /// </summary>
    [DataContract]
    [KnownType(typeof(EjectParticipantRequest))]
    [KnownType(typeof(UnsubscribeFromPresenceRequest))]
    [KnownType(typeof(UpdateContactRequest))]
    [KnownType(typeof(AddChannelUriRequest))]
    [KnownType(typeof(DeleteContactRequest))]
    [KnownType(typeof(AddContactGroupRequest))]
    [KnownType(typeof(UpdateContactGroupRequest))]
    [KnownType(typeof(DeleteContactGroupRequest))]
    [KnownType(typeof(InitiateImSessionRequest))]
    [KnownType(typeof(SendMessageRequest))]
    [KnownType(typeof(TerminateSessionRequest))]
    [KnownType(typeof(NotifyComposingRequest))]
    [KnownType(typeof(AcceptImSessionRequest))]
    [KnownType(typeof(SubscribeToPresenceRequest))]
    [KnownType(typeof(DeclineIMRequest))]
    [KnownType(typeof(PromoteParticipantRequest))]
    [KnownType(typeof(LockConferenceRequest))]
    [KnownType(typeof(UnLockConferenceRequest))]
    [KnownType(typeof(UpdateContainerRequest))]
    [KnownType(typeof(AcceptImConferenceSessionRequest))]
    [KnownType(typeof(TaggingRequest))]
    [KnownType(typeof(SetContactToGroupRequest))]
    [KnownType(typeof(QueryPresenceExplicitRequest))]
    [KnownType(typeof(QueryPresenceRequest))]
    [KnownType(typeof(GetContactinGroupRequest))]
    [KnownType(typeof(CallForwardingSettingsRequest))]
    [KnownType(typeof(EstablishClickToCallRequest))]
    [KnownType(typeof(InviteParticipantsRequest))]
    [KnownType(typeof(AddContactRequest))]
    [KnownType(typeof(InitiateSessionRequest))]
    [KnownType(typeof(InitiateSessionAsRequest))]
    [KnownType(typeof(PublishPresenceRequest))]
    [KnownType(typeof(PublishCustomPresenceRequest))]
    [KnownType(typeof(AcknowledgeSubscriberRequest))]
    public abstract class LyncRequest
    {
        #region datamembers

        /// <summary>
        /// The ticket provided by the receiving application, after a login request.
        /// </summary>
        [DataMember]
        public string TicketID { get; set; }

        /// <summary>
        /// The identifier of this request.
        /// </summary>
        [DataMember]
        public string RequestID { get; set; }

        #endregion

        #region methods

        /// <summary>
        /// Execute the given request. Data-only requests (InitiateSession, InitiateSessionAs,
        /// AddChannelUri, EstablishClickToCall) keep this default and are handled by the caller.
        /// </summary>
        public virtual LyncResponse Execute(ILiEndpoint endpointWrapper)
        {
            throw new System.NotSupportedException();
        }

        /// <summary>
        /// Gets an OK lync response
        /// </summary>
        public virtual LyncResponse Succeeded
        {
            // Each read builds a new response carrying only the request identifier and Succeeded,
            // with no FailReason and no payload.
            get { return new LyncResponse(this.RequestID, RequestResult.Succeeded); }
        }

       
        #endregion
    }
}
