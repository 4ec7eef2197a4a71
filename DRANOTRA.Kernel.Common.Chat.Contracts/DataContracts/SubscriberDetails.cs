namespace DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts
{
    using System.Runtime.Serialization;

    /// <summary>
    /// Details of a subscriber to presence.
    /// </summary>
    [DataContract]
    public class SubscriberDetails
    {
        #region datamembers

        /// <summary>
        /// Gets the SIP uri.
        /// </summary>
        /// <value>
        /// The SIP uri of the user.
        /// </value>
        [DataMember]
        public string SIPUri { get; set; }

        /// <summary>
        /// Gets the name of the user.
        /// </summary>
        /// <value>
        /// The name of the user.
        /// </value>
        [DataMember]
        public string DisplayName { get; set; }

        /// <summary>
        /// Gets the source network.
        /// </summary>
        /// <value>
        /// The source network.
        /// </value>
        [DataMember]
        public string SourceNetwork { get; set; }

        /// <summary>
        /// Gets a value indicating whether this SubscriberDetails is acknowledged.
        /// </summary>
        /// <value>
        /// true if acknowledged, false if not.
        /// </value>
        [DataMember]
        public bool IsAcknowledged { get; set; }

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// Programmer constructor
        /// </summary>
        /// <param name="uri">
        /// The uri.
        /// </param>
        /// <param name="displayName">
        /// The display name.
        /// </param>
        /// <param name="sourceNetwork">
        /// The source network.
        /// </param>
        /// <param name="isAcknowledged">
        /// if set to <c>true</c> [is acknowledged].
        /// </param>
        public SubscriberDetails(string uri, string displayName, string sourceNetwork, bool isAcknowledged)
        {
            // This type has no parameterless constructor, so code that builds it must supply all
            // four values.
            this.SIPUri = uri;
            this.DisplayName = displayName;
            this.SourceNetwork = sourceNetwork;
            this.IsAcknowledged = isAcknowledged;
        }

        #endregion
    }
}
