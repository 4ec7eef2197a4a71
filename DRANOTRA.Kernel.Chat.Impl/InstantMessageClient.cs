using System.Collections.Generic;
using log4net;

using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.Sip;

using DRANOTRA.Kernel.Chat.Impl.Utilities;

namespace DRANOTRA.Kernel.Chat.Impl
{
    /// <summary>
    /// Handle incoming IM event args
    /// </summary>
    public class IncomingInstantMessageEventArgs
    {
        /// <summary>
        /// Fields start as null; none of these argument classes checks or fills in values, so every
        /// consumer must handle null for anything the raiser did not set.
        /// </summary>
        string displayName;

        /// <summary>
        /// DisplayName
        /// </summary>
        public string DisplayName
        {
            get { return displayName; }
            set { displayName = value; }
        }
        string sipUri;
        /// <summary>
        /// Sip uri
        /// </summary>
        public string SipUri
        {
            get { return sipUri; }
            set { sipUri = value; }
        }
        string messageBody;
        /// <summary>
        /// MessageBody
        /// </summary>
        public string MessageBody
        {
            get { return messageBody; }
            set { messageBody = value; }
        }
        /// <summary>
        /// Call id ties this message to the same conversation named in the terminated, composing
        /// and participants-changed arguments.
        /// </summary>
        string callId;
        /// <summary>
        /// callid
        /// </summary>
        public string CallId
        {
            get { return callId; }
            set { callId = value; }
        }
    }

    /// <summary>
    /// Handle incomng call termination event args
    /// </summary>
    public class InstantMessageCallTerminatedEventArgs
    {
        /// <summary>
        /// Only the call id is carried, so a handler must already track the conversation under this
        /// key to find what ended.
        /// </summary>
        string callId;
        /// <summary>
        /// CallId
        /// </summary>
        public string CallId
        {
            get { return callId; }
            set { callId = value; }
        }
    }
    /// <summary>
    /// Handle incoming chat session call remote composing state
    /// </summary>
    public class RemoteComposingStateEventArgs
    {
        string callId;
        /// <summary>
        /// Call id
        /// </summary>
        public string CallId
        {
            get { return callId; }
            set { callId = value; }
        }

        string remoteParticipant;
        /// <summary>
        /// RemoteParticipant
        /// </summary>
        public string RemoteParticipant
        {
            get { return remoteParticipant; }
            set { remoteParticipant = value; }
        }

        /// <summary>
        /// Kept as a string rather than a typed state, so handlers compare text and must cope with
        /// values they do not expect.
        /// </summary>
        string composingState;
        /// <summary>
        /// Composing state
        /// </summary>
        public string ComposingState
        {
            get { return composingState; }
            set { composingState = value; }
        }
    }

    /// <summary>
    /// Handle participant list change event args
    /// </summary>
    public class ParticipantsChangedEventArgs
    {
        string callId;
        /// <summary>
        /// Call Id
        /// </summary>
        public string CallId
        {
            get { return callId; }
            set { callId = value; }
        }

        /// <summary>
        /// The lists are exposed by reference and not copied, so a handler that changes one changes
        /// what every other handler of the same event sees; either list may be null rather than
        /// empty.
        /// </summary>
        List<string> participantsAdded;
        /// <summary>
        /// ParticipantsAdded
        /// </summary>
        public List<string> ParticipantsAdded
        {
            get { return participantsAdded; }
            set { participantsAdded = value; }
        }

        List<string> participantsRemoved;
        /// <summary>
        /// ParticipantsRemoved
        /// </summary>
        public List<string> ParticipantsRemoved
        {
            get { return participantsRemoved; }
            set { participantsRemoved = value; }
        }
    }
}
