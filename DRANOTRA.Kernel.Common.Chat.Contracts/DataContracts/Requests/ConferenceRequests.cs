/*
 * Declares request contracts for conference and instant-message sessions. A request with an
 * Execute override passes itself whole to the matching ILiEndpoint method and then returns the
 * Succeeded value inherited from LyncRequest. Because those endpoint methods return void, a
 * failure reaches the caller only as an exception thrown by the endpoint. InitiateSessionAsRequest
 * has no override and only carries data.
 */
using System.Runtime.Serialization;
using System.ServiceModel;
using DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts.Responses;
using DRANOTRA.Kernel.Common.Chat.Contracts.Interfaces;

namespace DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts.Requests
{
    #region Conference (+IM (InstantMessage) Session) Contracts

    [DataContract]
    public class UnLockConferenceRequest : LyncRequest
    {
        [DataMember]
        public string CallId { get; set; }

        /// <summary>
        /// Returns Succeeded as soon as UnLockConference returns; nothing from the endpoint is
        /// inspected.
        /// </summary>
        public override LyncResponse Execute(ILiEndpoint endpointWrapper)
        {
            endpointWrapper.UnLockConference(this);
            return Succeeded;
        }
    }
    #endregion

    #region IM (InstantMessage) Session Contracts

    [DataContract]
    public class NotifyComposingRequest : LyncRequest
    {
        [DataMember]
        public string CallId { get; set; }

        [DataMember]
        public NotifyComposingValue State { get; set; }

        public override LyncResponse Execute(ILiEndpoint endpointWrapper)
        {
            endpointWrapper.SetComposingState(this);
            return Succeeded;
        }
    }
    #endregion

    #region IM (InstantMessage) Session Contracts

    /// <summary>
    /// Without its own Execute, this class runs the concrete Execute it inherits from LyncRequest,
    /// so its fields are read by whatever handles it there.
    /// </summary>
    [DataContract]
    public class InitiateSessionAsRequest : LyncRequest
    {
        [DataMember]
        public string UserSIPUri { get; set; }

        [DataMember]
        public string UserName { get; set; }

        [DataMember]
        public string DeviceType { get; set; }

        [DataMember]
        public string TicketIdInformation { get; set; }

        [DataMember]
        public PresenceStateAvailability Availability { get; set; }
    }

    #endregion
}
