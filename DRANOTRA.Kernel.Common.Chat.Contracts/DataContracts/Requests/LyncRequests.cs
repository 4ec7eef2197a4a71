/*
 * Declares requests for inviting and promoting participants, publishing custom presence, starting
 * a session and registering a channel URI. It also declares the IMMessage and RoleBoard data
 * carried between client and service. A request that overrides Execute passes itself to one
 * ILiEndpoint method and returns Succeeded. InitiateSessionRequest and AddChannelUriRequest only
 * carry data and use LyncRequest's own Execute. The file reopens its namespaces so that the data
 * types live in DataContracts while the requests stay in Requests.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.ServiceModel;
using DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts.Responses;
using DRANOTRA.Kernel.Common.Chat.Contracts.Interfaces;

namespace DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts.Requests
{
    #region IM (InstantMessage) Session Contracts

    [DataContract]
    public class InviteParticipantsRequest : LyncRequest
    {
        [DataMember]
        public string CallId { get; set; }

        /// <summary>
        /// Passed unchanged to InviteParticipants inside the request; Execute does no checking, so
        /// an empty or null list reaches the endpoint as it is.
        /// </summary>
        [DataMember]
        public List<string> Uris { get; set; }

        public override LyncResponse Execute(ILiEndpoint endpointWrapper)
        {
            endpointWrapper.InviteParticipants(this);
            return Succeeded;
        }
    }

    #endregion

    #region Presence

    [DataContract]
    public class PublishCustomPresenceRequest : LyncRequest
    {
        [DataMember]
        public PresenceStateAvailability PresenceAvailability { get; set; }

        [DataMember]
        public string CustomPresenceText { get; set; }

        [DataMember]
        public long LCID { get; set; }

        /// <summary>
        /// Presence availability, custom text and LCID travel together in one request object, not
        /// as separate arguments.
        /// </summary>
        public override LyncResponse Execute(ILiEndpoint endpointWrapper)
        {
            endpointWrapper.PublishCustomPresence(this);
            return Succeeded;
        }
    }
    #endregion

    [DataContract]
    public class InitiateSessionRequest : LyncRequest
    {
        [DataMember]
        public string UserSIPUri { get; set; }

        [DataMember]
        public string UserName { get; set; }

        [DataMember]
        public string DeviceType { get; set; }
    }

    [DataContract]
    public class AddChannelUriRequest : LyncRequest
    {
        [DataMember]
        public Uri ChannelUri { get; set; }
    }
}

namespace DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts
{
    [DataContract]
    public class IMMessage
    {
        [DataMember]
        public string Call { get; set; }

        [DataMember]
        public string DisplayName { get; set; }

        [DataMember]
        public string SipURI { get; set; }

        /// <summary>
        /// Set by whoever builds the message; nothing here fixes whether it is local time or UTC.
        /// </summary>
        [DataMember]
        public DateTime Received { get; set; }

        [DataMember]
        public string Content { get; set; }
    }

    [DataContract]
    public class RoleBoard
    {
        [DataMember]
        public string CallId { get; set; }

        [DataMember]
        public bool IsConference { get; set; }

        [DataMember]
        public bool IsLocked { get; set; }

        /// <summary>
        /// Leaders and Attendees are kept as separate URI lists beside the conference and lock
        /// flags, so one object describes every role in a call.
        /// </summary>
        [DataMember]
        public List<string> Leaders { get; set; }

        [DataMember]
        public List<string> Attendees { get; set; }
    }
}

namespace DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts.Requests
{
    [DataContract]
    public class PromoteParticipantRequest : LyncRequest
    {
        [DataMember]
        public string CallId { get; set; }

        [DataMember]
        public string Uri { get; set; }

        /// <summary>
        /// Returns Succeeded once PromoteParticipant returns, with CallId and Uri read by the
        /// endpoint from the request.
        /// </summary>
        public override LyncResponse Execute(ILiEndpoint endpointWrapper)
        {
            endpointWrapper.PromoteParticipant(this);
            return Succeeded;
        }
    }
}
