/*
 * Tracks one user's login: a ticket built from the user name, the device type, the endpoint
 * serving the user and an idle-based expiry. Create builds the ticket and the session but leaves
 * EndpointWrapper unset, so it must be assigned before TerminateEndpoint is called. IsExpired
 * measures time since LastRequestTime, and because that property is settable, updating it on each
 * request keeps the session alive.
 */
using System;
using DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts;
using DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts.Requests;
using DRANOTRA.Kernel.Common.Chat.Contracts.Interfaces;

namespace DRANOTRA.Kernel.Common.Chat.Contracts
{
    public class LoginSession
    {
        private readonly LITicket ticket;
        /// <summary>
        /// This is an idle limit in seconds, measured from LastRequestTime and not from when the
        /// session was created.
        /// </summary>
        private readonly double expirationInSeconds;

        private readonly string userName;
        /// <summary>
        /// Not readonly, because Create assigns it after the constructor has run; a session built
        /// with the constructor alone has a null DeviceType.
        /// </summary>
        private string devicetype;

        public LITicket Ticket
        {
            get { return ticket; }
        }

        public string TicketId
        {
            get { return ticket.ID; }
        }

        public string UserName
        {
            get { return userName; }
        }

        public string DeviceType
        {
            get { return devicetype; }
        }

        /// <summary>
        /// Gets or sets the endpoint object used by various contract functions.
        /// </summary>
        public ILiEndpoint EndpointWrapper { get; set; }

        public DateTime LastRequestTime { get; set; }

        internal double ExpirationInSeconds
        {
            get { return expirationInSeconds; }
        }

        public LoginSession(LITicket ticket, string userName, double expires, DateTime currentTime)
        {
            this.ticket = ticket;
            this.userName = userName;
            this.expirationInSeconds = expires;
            this.LastRequestTime = currentTime;
        }

        public static LoginSession Create(string userName, string ticketIdInformation, string devType, double expires, DateTime currentTime)
        {
            // The ticket input is the user name plus ticketIdInformation, and LITicket.Create
            // appends random bytes, so two sessions with identical arguments still hash different
            // input.
            LITicket ticket = LITicket.Create(userName + ticketIdInformation);
            LoginSession context = new LoginSession(ticket, userName, expires, currentTime);
            context.devicetype = devType;
            context.LastRequestTime = currentTime;
            return context;
        }

        /// <summary>
        /// Example with ExpirationInSeconds 1800 and LastRequestTime 10:00:00: at 10:30:00 the
        /// elapsed time is 1800, and 1800 &gt; 1800 is false; at 10:30:01 the result is true. A
        /// currentTime earlier than LastRequestTime gives negative seconds and never counts as
        /// expired.
        /// </summary>
        public bool IsExpired(DateTime currentTime)
        {
            double elapsedSeconds = currentTime.Subtract(this.LastRequestTime).TotalSeconds;
            return elapsedSeconds > this.ExpirationInSeconds;
        }

        /// <summary>
        /// EndpointWrapper is called without a check, so it must already be assigned.
        /// </summary>
        public void TerminateEndpoint()
        {
            this.EndpointWrapper.TerminateEndpoint();
        }
    }
}
