namespace DRANOTRA.Common.DataContracts
{
    using System.Runtime.Serialization;

    /// <summary>
    /// A tagging notification. When presence of a tagged contact changes, this will be send to subscribed endpoints.
    /// </summary>
    [DataContract]
    public class TagNotification
    {
        #region datamembers

        /// <summary>
        /// Who sent this notification. 
        /// </summary>
        [DataMember]
        public string Sender { get; set; }

        /// <summary>
        /// The status
        /// </summary>
        [DataMember]
        public string PresenceStatus { get; set; }

        #endregion
    }
}
