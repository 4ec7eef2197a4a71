using System;
using DRANOTRA.Kernel.MPN.Utility;



namespace DRANOTRA.FrontEnd.MPN.Service {
    /// <summary>
    /// Carries a subscription channel's address and whether that channel is active.
    /// </summary>
    public class SubscriptionEventArgs : EventArgs {

        /// <summary>
        /// Both values are fixed at construction because the setters are private.
        /// </summary>
        public SubscriptionEventArgs( Uri channelUri, bool isActive ) {
            this.ChannelUri = channelUri;
            this.IsActive= isActive;
        }

        /// <summary>
        /// Gets the subscription channel's Uri.
        /// </summary>
        public Uri ChannelUri { get; private set; }

        /// <summary>
        /// Gets a bool value indicating whether the 
        /// channel is active.
        /// </summary>
        public bool IsActive { get; private set; }


    }


}
