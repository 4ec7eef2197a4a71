/*
 * Defines the operations a chat endpoint offers for presence, contacts, groups, conferences,
 * instant messaging and call forwarding. Members marked OperationContract form the service
 * contract, and these are the methods the request types' Execute overrides call. Members after
 * them carry no such attribute, so they belong to the .NET interface but not to the service
 * contract. Two events report presence and status changes, and SyncRoot exposes an object that
 * callers can lock on.
 */
using System.Collections.Generic;
using System.ServiceModel;
using DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts;
using DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts.Requests;
using DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts.Responses;

namespace DRANOTRA.Kernel.Common.Chat.Contracts.Interfaces
{
    [ServiceContract]
    public interface ILiEndpoint
    {
        #region Misc
        /// <summary>
        /// LoginSession.TerminateEndpoint forwards to this method through its EndpointWrapper.
        /// </summary>
        [OperationContract]
        void TerminateEndpoint();
        #endregion

        /// <summary>
        /// Most operations return void, so results and failures reach the client only through
        /// exceptions or separate notifications; the Get methods, QueryPresenceExplicit and
        /// BeginInitiateImSession return their data.
        /// </summary>
        [OperationContract]
        void InviteParticipants(InviteParticipantsRequest request);

        [OperationContract]
        void PublishCustomPresence(PublishCustomPresenceRequest request);

        [OperationContract]
        void PromoteParticipant(PromoteParticipantRequest request);

        [OperationContract]
        void SubscribeToPresence(SubscribeToPresenceRequest request);

        /// <summary>
        /// This is the only service operation that returns data; all the others are void.
        /// </summary>
        [OperationContract]
        List<LIContact> QueryPresenceExplicit(QueryPresenceExplicitRequest request);

        [OperationContract]
        void UpdateContact(UpdateContactRequest request);

        [OperationContract]
        void DeclineIMRequest(DeclineIMRequest request);

        [OperationContract]
        void UnLockConference(UnLockConferenceRequest request);

        [OperationContract]
        void SetComposingState(NotifyComposingRequest request);

        [OperationContract]
        void SendMessage(SendMessageRequest request);

        [OperationContract]
        void UpdateContactGroup(UpdateContactGroupRequest request);

        [OperationContract]
        void TerminateImSession(TerminateSessionRequest request);

        /// <summary>
        /// Handlers receive a SIP URI, its availability and an IsSelf flag through
        /// ContactPresenceChangedEventArgs.
        /// </summary>
        event System.EventHandler<ContactPresenceChangedEventArgs> ContactPresenceChangedEvent;
        event System.EventHandler<StatusUpdatedEventArgs> StatusUpdatedEvent;
        /// <summary>
        /// A shared lock object, so code touching the endpoint from several threads can serialize
        /// access on one instance.
        /// </summary>
        object SyncRoot { get; }

        /// <summary>
        /// These members have no OperationContract attribute, so only code that holds the endpoint
        /// object can reach them; the service contract does not expose them.
        /// </summary>
        NotificationInvites GetInvites();
        void PublishSelfPresence(PublishPresenceRequest publishPresenceRequest);
        void AcknowledgeSubscriber(AcknowledgeSubscriberRequest acknowledgeSubscriberRequest);
        List<LIContactGroup> GetGroups();
        List<LIContact> GetContactsInGroup(int groupId);
        Conversationupdate GetConversationUpdates();
        CallForwardingSettings GetCallFowardingSettings();
        void QueryPresence(QueryPresenceRequest queryPresenceRequest);
        void UnsubscribeFromPresence(UnsubscribeFromPresenceRequest unsubscribeFromPresenceRequest);
        void AddContact(AddContactRequest addContactRequest);
        void DeleteContact(DeleteContactRequest deleteContactRequest);
        void AddContactGroup(AddContactGroupRequest addContactGroupRequest);
        void DeleteContactGroup(DeleteContactGroupRequest deleteContactGroupRequest);
        /// <summary>
        /// Tagging and untagging share TaggingRequest, so the method called is what decides the
        /// direction.
        /// </summary>
        void TagContact(TaggingRequest taggingRequest);
        void UntagContact(TaggingRequest taggingRequest);
        InitiateImSessionResponse BeginInitiateImSession(InitiateImSessionRequest initiateImSessionRequest);
        void AcceptIncomingImCall(AcceptImSessionRequest acceptImSessionRequest);
        /// <summary>
        /// Conference invitations use their own method and request type, separate from
        /// AcceptIncomingImCall.
        /// </summary>
        void AcceptIncomingConferenceImCall(AcceptImConferenceSessionRequest acceptImSessionRequest);
        void EjectParticipant(EjectParticipantRequest ejectParticipantRequest);
        void LockConference(LockConferenceRequest lockConferenceRequest);
        void UpdateContainer(UpdateContainerRequest updateContainerRequest);
        void SetContactToGroup(SetContactToGroupRequest setContactToGroupRequest);
        LIContact GetSelfPresence();
        /// <summary>
        /// All seven call-forwarding methods take the same CallForwardingSettingsRequest, and the
        /// method chosen names the forwarding mode.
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
