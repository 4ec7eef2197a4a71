/*
 * Converts a chat contract's availability value into two other presence types, the Rtc
 * collaboration PresenceState and the common data contract Presence, and checks a request's ticket
 * id against a session dictionary. Validate fills the response with a failure status and hands
 * back the session only when it exists and has an endpoint wrapper. Each successful session lookup
 * also refreshes the session's last request time.
 */
using System;
using System.Collections.Generic;

using DRANOTRA.Kernel.Chat.Impl;
using DRANOTRA.Kernel.Common.Chat.Contracts;
using DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts.Requests;
using DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts.Responses;


namespace DRANOTRA.Kernel.Chat.Service
{
    public static class Extensions
    {
        /// <summary>
        /// Online maps to UserAvailable, not to a name ending in Online, and any value outside the
        /// seven named cases falls through to UserOffline.
        /// </summary>
        public static Microsoft.Rtc.Collaboration.Presence.PresenceState GetPresenceStateFromAvailability(this PresenceStateAvailability state)
        {
            switch (state)
            {
                case PresenceStateAvailability.Away:
                    return Microsoft.Rtc.Collaboration.Presence.PresenceState.UserAway;
                case PresenceStateAvailability.BeRightBack:
                    return Microsoft.Rtc.Collaboration.Presence.PresenceState.UserBeRightBack;
                case PresenceStateAvailability.Busy:
                    return Microsoft.Rtc.Collaboration.Presence.PresenceState.UserBusy;
                case PresenceStateAvailability.DoNotDisturb:
                    return Microsoft.Rtc.Collaboration.Presence.PresenceState.UserDoNotDisturb;
                case PresenceStateAvailability.Offline:
                    return Microsoft.Rtc.Collaboration.Presence.PresenceState.UserOffline;
                case PresenceStateAvailability.OffWork:
                    return Microsoft.Rtc.Collaboration.Presence.PresenceState.UserOffWork;
                case PresenceStateAvailability.Online:

                    return Microsoft.Rtc.Collaboration.Presence.PresenceState.UserAvailable;
                default:
                    return Microsoft.Rtc.Collaboration.Presence.PresenceState.UserOffline;
            }
        }

        /// <summary>
        /// The names here match the input one to one, and unnamed values again become Offline.
        /// </summary>
        public static DRANOTRA.Common.DataContracts.Presence GetPresenceFromAvailability(this PresenceStateAvailability state)
        {
            switch (state)
            {
                case PresenceStateAvailability.Away:
                    return DRANOTRA.Common.DataContracts.Presence.Away;
                case PresenceStateAvailability.BeRightBack:
                    return DRANOTRA.Common.DataContracts.Presence.BeRightBack;
                case PresenceStateAvailability.Busy:
                    return DRANOTRA.Common.DataContracts.Presence.Busy;
                case PresenceStateAvailability.DoNotDisturb:
                    return DRANOTRA.Common.DataContracts.Presence.DoNotDisturb;
                case PresenceStateAvailability.Offline:
                    return DRANOTRA.Common.DataContracts.Presence.Offline;
                case PresenceStateAvailability.OffWork:
                    return DRANOTRA.Common.DataContracts.Presence.OffWork;
                case PresenceStateAvailability.Online:
                    return DRANOTRA.Common.DataContracts.Presence.Online;
                default:
                    return DRANOTRA.Common.DataContracts.Presence.Offline;
            }
        }

        public static void UpdateSessionWithLastRequestTime(this LoginSession session)
        {
            // The stamp is local time from DateTime.Now, not UTC.
            session.LastRequestTime = DateTime.Now;
        }

        /// <summary>
        /// On success the out session is non-null and the response is left unchanged; on failure
        /// RequestOkay is set and the out session is null. For example, an unknown ticket gives
        /// FAILED with "TicketId is invalid". A null ticketId makes the dictionary lookup throw
        /// ArgumentNullException.
        /// </summary>
        public static void Validate(this LyncResponse response, string ticketId, Dictionary<string, LoginSession> sessions, out LoginSession session)
        {
            if (!sessions.ContainsKey(ticketId))
            {
                response.RequestOkay = RequestResult.FAILED;
                response.FailReason = "TicketId is invalid";
                session = null;
            }
            else
            {
                session = sessions[ticketId];

                // The time stamp is written before the EndpointWrapper check, so a session that is
                // not yet initiated still has its last request time refreshed.
                if (session != null)
                    session.UpdateSessionWithLastRequestTime();
                if (session == null)
                {
                    // A ticket that maps to a null entry counts as expired, and no FailReason is
                    // written in this case.
                    response.RequestOkay = RequestResult.EXPIRED;
                    session = null;
                }
                else if (session.EndpointWrapper == null)
                {
                    // The session exists but has no endpoint wrapper, so it is reported as failed
                    // and not handed back.
                    response.RequestOkay = RequestResult.FAILED;
                    response.FailReason = "Session has not been initiated. Call InitiateSession.";
                    session = null;
                }
            }
        }
    }
}
