namespace DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts.Requests
{
    #region

    using System.Runtime.Serialization;

    using DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts.Responses;
    using DRANOTRA.Kernel.Common.Chat.Contracts.Interfaces;

    #endregion

    /// <summary>
    /// The tagging request.
    /// </summary>
    [DataContract]
    public class TaggingRequest : LyncRequest
    {
        #region Properties

        /// <summary>
        /// Gets or sets the contact.
        /// </summary>
        [DataMember]
        public LIContact Contact { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether tag.
        /// </summary>
        [DataMember]
        public bool Tag { get; set; }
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
            // Tag picks the operation: true calls TagContact, false calls UntagContact. A bool
            // member defaults to false, so a request that omits Tag untags.
            if (this.Tag)
            {
                endpointWrapper.TagContact(this);
            }
            else
            {
                endpointWrapper.UntagContact(this);
            }

            // The same success response for both branches; the caller cannot tell from it which
            // operation ran.
            return this.Succeeded;
        }
        #endregion
    }
}
