namespace DRANOTRA.Common.DataContracts
{
    using System.Runtime.Serialization;

    /// <summary>
    /// A click-to-call via the user's work phone.
    /// </summary>
    [DataContract]
    public class ClickToCall
    {
        #region datamembers

        /// <summary>
        /// The number to call back first.
        /// </summary>
        [DataMember]
        public string CallBackPhoneNumber { get; set; }

        /// <summary>
        /// The uri to connect to.
        /// </summary>
        [DataMember]
        public string DestinationUri { get; set; }

        #endregion
    }
}
