namespace DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts.Requests
{
    #region

    using System.Runtime.Serialization;

    using DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts;
    using DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts.Responses;
    using DRANOTRA.Kernel.Common.Chat.Contracts.Interfaces;

    #endregion

    /// <summary>
    /// The publish presence request.
    /// </summary>
    [DataContract]
    public class PublishPresenceRequest : LyncRequest
    {
        #region Properties

        /// <summary>
        /// Gets or sets the info.
        /// </summary>
        [DataMember]
        public PublishInfo Info { get; set; }

        /// <summary>
        /// Gets or sets the presence availability.
        /// </summary>
        [DataMember]
        public PresenceStateAvailability PresenceAvailability { get; set; }

        /// <summary>
        /// Gets or sets the note value.
        /// </summary>
        [DataMember]
        public string NoteValue { get; set; }
        #endregion

        #region Methods

        /// <summary>
        /// The execute.
        /// </summary>
        /// <param name="endpointWrapper">
        /// The endpoint wrapper.
        /// </param>
        /// <returns>
        /// The <see cref="LyncResponse"/>.
        /// </returns>
        public override LyncResponse Execute(ILiEndpoint endpointWrapper)
        {
            // The whole request is passed on, so the endpoint reads Info, PresenceAvailability and
            // NoteValue itself; none of them is checked here.
            endpointWrapper.PublishSelfPresence(this);
            // A plain success response with no presence data; the caller learns nothing about the
            // published state beyond the absence of an exception.
            return this.Succeeded;
        }
        #endregion
    }
}
