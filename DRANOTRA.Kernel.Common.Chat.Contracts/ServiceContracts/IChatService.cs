/*
 * Defines the WCF service contract for a chat service, where each member marked OperationContract
 * becomes a remote operation on any endpoint bound to this interface. Most operations take one
 * request data contract and return the shared LyncResponse type, so callers handle one result
 * shape for commands. The read operations for groups, contacts in a group, explicit presence, self
 * presence, conversation updates and call forwarding settings return their own response types.
 * Methods with a bare string parameter take only a ticket identifier. Renaming a method, a
 * parameter or a return type changes the wire contract, so existing client proxies must be
 * regenerated.
 */
namespace DRANOTRA.Kernel.Common.Chat.Contracts.ServiceContracts
{
    using System.ServiceModel;

    using DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts.Requests;
    using DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts.Responses;

    /// <summary>
    /// With no Name or Namespace set, WCF derives the contract name from the interface name and
    /// uses its default namespace, so both are part of what clients bind to.
    /// </summary>
    [ServiceContract]
    public interface IChatService
    {
        /// <summary>
        /// IsOneWay is not set, so this void operation is still request-reply: the caller waits for
        /// completion and can receive faults.
        /// </summary>
        [OperationContract]
        void SignOut(string ticketID);

        [OperationContract]
        InitiateSessionResponse InitiateSessionAs(InitiateSessionAsRequest request);

        [OperationContract]
        LyncResponse PublishPresence(PublishPresenceRequest request);

        [OperationContract]
        LyncResponse PublishCustomPresence(PublishCustomPresenceRequest request);

        /// <summary>
        /// WCF builds message element names from parameter names, so the lowercase spelling here is
        /// part of the schema and must match what clients send.
        /// </summary>
        [OperationContract]
        ConversationUpdateResponse GetConversationUpdates(string ticketid);

        /// <summary>
        /// Reads the current forwarding settings, while the CF operations further down each write
        /// one forwarding mode.
        /// </summary>
        [OperationContract]
        CallForwardingSettingsResponse GetCallFowardingSettings(string ticketId);

        [OperationContract]
        LyncResponse AddChannelUri(AddChannelUriRequest request);

        [OperationContract]
        LyncResponse AcknowledgeSubscriber(AcknowledgeSubscriberRequest request);

        [OperationContract]
        GetGroupsResponse GetGroups(string ticketId);

        [OperationContract]
        GetContactsInGroupResponse GetContactsInGroup(GetContactinGroupRequest request);

        [OperationContract]
        LyncResponse QueryPresence(QueryPresenceRequest request);

        [OperationContract]
        QueryPresenceExplicitResponse QueryPresenceExplicit(QueryPresenceExplicitRequest request);

        [OperationContract]
        LyncResponse SubscribeToPresence(SubscribeToPresenceRequest request);

        [OperationContract]
        LyncResponse UnsubscribeFromPresence(UnsubscribeFromPresenceRequest request);

        [OperationContract]
        LyncResponse AddContact(AddContactRequest request);

        [OperationContract]
        LyncResponse UpdateContact(UpdateContactRequest request);

        [OperationContract]
        LyncResponse DeleteContact(DeleteContactRequest request);

        /// <summary>
        /// TagContact and UntagContact share TaggingRequest, so the operation called, not the
        /// request type, decides whether the tag is added or removed.
        /// </summary>
        [OperationContract]
        LyncResponse TagContact(TaggingRequest request);

        [OperationContract]
        LyncResponse UntagContact(TaggingRequest request);

        [OperationContract]
        LyncResponse AddContactGroup(AddContactGroupRequest request);

        [OperationContract]
        LyncResponse UpdateContactGroup(UpdateContactGroupRequest request);

        [OperationContract]
        LyncResponse DeleteContactGroup(DeleteContactGroupRequest request);

        [OperationContract]
        InitiateImSessionResponse InitiateImSession(InitiateImSessionRequest request);

        [OperationContract]
        LyncResponse SendMessage(SendMessageRequest request);

        [OperationContract]
        LyncResponse TerminateSession(TerminateSessionRequest request);

        [OperationContract]
        LyncResponse NotifyComposing(NotifyComposingRequest request);

        [OperationContract]
        LyncResponse AcceptImSession(AcceptImSessionRequest request);

        [OperationContract]
        LyncResponse DeclineIMInvite(DeclineIMRequest request);

        [OperationContract]
        LyncResponse AcceptIncomingConferenceImCall(AcceptImConferenceSessionRequest request);

        [OperationContract]
        LyncResponse InviteParticipants(InviteParticipantsRequest request);

        [OperationContract]
        LyncResponse EjectParticipant(EjectParticipantRequest request);

        [OperationContract]
        LyncResponse PromoteParticipant(PromoteParticipantRequest request);

        [OperationContract]
        LyncResponse LockConference(LockConferenceRequest request);

        [OperationContract]
        LyncResponse UnLockConference(UnLockConferenceRequest request);

        [OperationContract]
        LyncResponse UpdateContainer(UpdateContainerRequest request);

        [OperationContract]
        LyncResponse SetContactToGroup(SetContactToGroupRequest request);

        /// <summary>
        /// Takes only the ticket identifier, so the user whose presence is returned is decided from
        /// that ticket alone.
        /// </summary>
        [OperationContract]
        SelfPresenceResponse GetSelfPresence(string ticketId);

        /// <summary>
        /// All seven call forwarding operations take the same CallForwardingSettingsRequest, and
        /// each forwarding mode is its own operation. Adding a mode means adding an operation to
        /// this contract.
        /// </summary>
        [OperationContract]
        LyncResponse CFDisable(CallForwardingSettingsRequest request);

        [OperationContract]
        LyncResponse CFForwardToVoiceMail(CallForwardingSettingsRequest request);

        [OperationContract]
        LyncResponse CFForwardToNumberOrContact(CallForwardingSettingsRequest request);

        [OperationContract]
        LyncResponse CFForwardToDelegate(CallForwardingSettingsRequest request);

        [OperationContract]
        LyncResponse CFSimRingNumber(CallForwardingSettingsRequest request);

        [OperationContract]
        LyncResponse CFSimRingDelegates(CallForwardingSettingsRequest request);

        [OperationContract]
        LyncResponse CFSimRingTeam(CallForwardingSettingsRequest request);

        /// <summary>
        /// Like the other commands, this returns the shared LyncResponse type rather than a
        /// call-specific response.
        /// </summary>
        [OperationContract]
        LyncResponse EstablishClickToCall(EstablishClickToCallRequest request);
    }
}
