namespace DRANOTRA.Common.DataContracts
{
    using System.Runtime.Serialization;

    /// <summary>
    /// Tells the front end that a tagged contact's presence changed.
    /// </summary>
    [DataContract]
    public class TagInformation
    {
        #region datamembers

        /// <summary>
        /// Whose presence changed.
        /// </summary>
        [DataMember]
        public string Sender { get; set; }

        /// <summary>
        /// The new status.
        /// </summary>
        [DataMember]
        public string PresenceStatus { get; set; }

        #endregion
    }
}
