using System.ServiceModel;
using DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts.Requests;
using DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts.Responses;

namespace DRANOTRA.Kernel.Common.Chat.Contracts.Interfaces
{
    /// <summary>
    /// WCF contract that every request's Execute dispatches to. Each request type maps to exactly
    /// one operation here.
    /// </summary>
    [ServiceContract]
    public interface ILiEndpoint
    {
        #region Misc
        /// <summary>
        /// Called by LoginSession.TerminateEndpoint to end the whole endpoint, not a single IM
        /// call.
        /// </summary>
        [OperationContract]
        void TerminateEndpoint();
        #endregion

        /// <summary>
        /// All operations return void, so results and failures reach the client only through
        /// exceptions or separate notifications.
        /// </summary>
        [OperationContract]
        void InviteParticipants(InviteParticipantsRequest request);

        [OperationContract]
        void PublishCustomPresence(PublishCustomPresenceRequest request);

        [OperationContract]
        void PromoteParticipant(PromoteParticipantRequest request);

        [OperationContract]
        void SubscribeToPresence(SubscribeToPresenceRequest request);

        [OperationContract]
        void QueryPresenceExplicit(QueryPresenceExplicitRequest request);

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

        /// <summary>
        /// Ends one IM call, unlike TerminateEndpoint, which ends the endpoint.
        /// </summary>
        [OperationContract]
        void TerminateImSession(TerminateSessionRequest request);
    }
}
