using System.Collections.Generic;
using DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts;
using DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts.Requests;
using DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts.Responses;


namespace DRANOTRA.Kernel.Common.Chat.Contracts.Interfaces
{
    public interface ILiEndpoint
    {
        event System.EventHandler<ContactPresenceChangedEventArgs> ContactPresenceChangedEvent;
        event System.EventHandler<StatusUpdatedEventArgs> StatusUpdatedEvent;
        /// <summary>
        /// Shared lock object, so callers can serialize their own use of the endpoint across
        /// several calls.
        /// </summary>
        object SyncRoot { get; }

        void TerminateEndpoint();
        /// <summary>
        /// Get methods fetch data that has built up on the endpoint. GetConversationUpdates returns
        /// one Conversationupdate whose members may each be null.
        /// </summary>
        NotificationInvites GetInvites();
        void PublishSelfPresence(PublishPresenceRequest publishPresenceRequest);
        void PublishCustomPresence(PublishCustomPresenceRequest customPresenceRequest);
        void AcknowledgeSubscriber(AcknowledgeSubscriberRequest acknowledgeSubscriberRequest);
        List<LIContactGroup> GetGroups();
        List<LIContact> GetContactsInGroup(int groupId);
        Conversationupdate GetConversationUpdates();
        CallForwardingSettings GetCallFowardingSettings();
        void QueryPresence(QueryPresenceRequest queryPresenceRequest);
        List<LIContact> QueryPresenceExplicit(QueryPresenceExplicitRequest request);
        void SubscribeToPresence(SubscribeToPresenceRequest subscribeToPresenceRequest);
        void UnsubscribeFromPresence(UnsubscribeFromPresenceRequest unsubscribeFromPresenceRequest);
        void AddContact(AddContactRequest addContactRequest);
        void UpdateContact(UpdateContactRequest updateContactRequest);
        void DeleteContact(DeleteContactRequest deleteContactRequest);
        void AddContactGroup(AddContactGroupRequest addContactGroupRequest);
        void UpdateContactGroup(UpdateContactGroupRequest updateContactGroupRequest);
        void DeleteContactGroup(DeleteContactGroupRequest deleteContactGroupRequest);
        void TagContact(TaggingRequest taggingRequest);
        void UntagContact(TaggingRequest taggingRequest);
        void SetComposingState(NotifyComposingRequest request);
        /// <summary>
        /// The only session starter that returns a response, from which the caller learns the new
        /// session.
        /// </summary>
        InitiateImSessionResponse BeginInitiateImSession(InitiateImSessionRequest initiateImSessionRequest);
        void SendMessage(SendMessageRequest sendMessageRequest);
        void TerminateImSession(TerminateSessionRequest terminateSessionRequest);
        void AcceptIncomingImCall(AcceptImSessionRequest acceptImSessionRequest);
        void AcceptIncomingConferenceImCall(AcceptImConferenceSessionRequest acceptImSessionRequest);
        void InviteParticipants(InviteParticipantsRequest inviteParticipantsRequest);
        void EjectParticipant(EjectParticipantRequest ejectParticipantRequest);
        void PromoteParticipant(PromoteParticipantRequest promoteParticipantRequest);
        void LockConference(LockConferenceRequest lockConferenceRequest);
        void UnLockConference(UnLockConferenceRequest unLockConferenceRequest);
        void UpdateContainer(UpdateContainerRequest updateContainerRequest);
        /// <summary>
        /// Moves a contact into the groups named by GroupIds.
        /// </summary>
        void SetContactToGroup(SetContactToGroupRequest addContactToGroupRequest);
        void DeclineIMRequest(DeclineIMRequest declineIMRequest);
        LIContact GetSelfPresence();
        /// <summary>
        /// Each CF method applies one forwarding mode from the same request type. Which request
        /// fields matter depends on the mode.
        /// </summary>
        void CFDisable(CallForwardingSettingsRequest cfs);
        void CFForwardToVoiceMail(CallForwardingSettingsRequest cfs);
        void CFForwardToNumberOrContact(CallForwardingSettingsRequest cfs);
        void CFForwardToDelegate(CallForwardingSettingsRequest cfs);
        void CFSimRingNumber(CallForwardingSettingsRequest cfs);
        void CFSimRingDelegates(CallForwardingSettingsRequest cfs);
        void CFSimRingTeam(CallForwardingSettingsRequest cfs);
        void EstablishClickToCall(EstablishClickToCallRequest request);
    }
}
