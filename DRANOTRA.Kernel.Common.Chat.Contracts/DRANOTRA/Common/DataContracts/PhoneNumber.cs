namespace DRANOTRA.Common.DataContracts
{
    using System.Runtime.Serialization;

    /// <summary>
    /// One phone number of a contact or of the call forwarding settings.
    /// </summary>
    [DataContract]
    public class PhoneNumber
    {
        #region datamembers

        /// <summary>
        /// The number as shown.
        /// </summary>
        [DataMember]
        public string DisplayNumber { get; set; }

        /// <summary>
        /// The kind of number ("Mobile", "Work", "Home" etc.).
        /// </summary>
        [DataMember]
        public string PhoneType { get; set; }

        /// <summary>
        /// The number to dial.
        /// </summary>
        [DataMember]
        public string PhoneUri { get; set; }

        #endregion
    }
}
