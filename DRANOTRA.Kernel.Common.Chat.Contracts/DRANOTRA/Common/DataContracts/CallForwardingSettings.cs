namespace DRANOTRA.Common.DataContracts
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    /// <summary>
    /// The user's call forwarding settings as the front end shows and sets them.
    /// </summary>
    [DataContract]
    public class CallForwardingSettings
    {
        #region datamembers

        /// <summary>
        /// The present call forwarding type.
        /// </summary>
        [DataMember]
        public CallForwardingType CFType { get; set; }

        /// <summary>
        /// The number or contact forwarded to or rung at the same time.
        /// </summary>
        [DataMember]
        public string Current { get; set; }

        /// <summary>
        /// The user's phone numbers.
        /// </summary>
        [DataMember]
        public IEnumerable<PhoneNumber> PhoneNumbers { get; set; }

        /// <summary>
        /// Whether Enterprise Voice is enabled.
        /// </summary>
        [DataMember]
        public bool IsEVEnabled { get; set; }

        /// <summary>
        /// Whether voice mail is enabled.
        /// </summary>
        [DataMember]
        public bool IsVMEnabled { get; set; }

        /// <summary>
        /// Whether the setting applies only in work hours.
        /// </summary>
        [DataMember]
        public bool IsWorkHours { get; set; }

        /// <summary>
        /// The team call group.
        /// </summary>
        [DataMember]
        public IEnumerable<string> Team { get; set; }

        /// <summary>
        /// The delegates.
        /// </summary>
        [DataMember]
        public IEnumerable<string> Delegates { get; set; }

        #endregion
    }
}
