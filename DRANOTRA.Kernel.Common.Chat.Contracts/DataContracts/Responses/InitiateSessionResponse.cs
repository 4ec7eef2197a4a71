namespace DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts.Responses
{
    #region

    using System.Runtime.Serialization;

    using DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts.Requests;

    #endregion

    /// <summary>
    /// Response for a InitiateSession request
    /// </summary>
    [DataContract]
    public class InitiateSessionResponse : LyncResponse
    {
        #region datamembers

        /// <summary>
        /// The ticket created or found for the user.
        /// </summary>
        [DataMember]
        public LITicket Ticket { get; set; }

        /// <summary>
        /// The SIP uri.
        /// </summary>
        [DataMember]
        public string SipURI { get; set; }
        #endregion

        #region constructors

        /// <summary>
        /// Parameterless constructor for callers that fill Ticket and SipURI afterwards.
        /// </summary>
        public InitiateSessionResponse()
        {
        }

        /// <summary>
        /// Sets only RequestId and Ticket; RequestOkay keeps its default and SipURI stays null.
        /// </summary>
        public InitiateSessionResponse(string requestId, LITicket ticket)
        {
            this.RequestId = requestId;
            this.Ticket = ticket;
        }

        #endregion
    }

    /// <summary>
    /// After initiating an IM Session request, this is the response to show if it was succesfull or not.
    /// </summary>
    [DataContract]
    public class InitiateImSessionResponse : LyncResponse
    {
        #region constructors

        /// <summary>
        /// Parameterless constructor for callers that fill the members afterwards.
        /// </summary>
        public InitiateImSessionResponse()
        {
        }

        /// <summary>
        /// Takes its RequestId from the request, so a null request throws NullReferenceException.
        /// </summary>
        public InitiateImSessionResponse(InitiateImSessionRequest request, RequestResult result)
            : base(request, result)
        {

        }

        #endregion
    }
}
