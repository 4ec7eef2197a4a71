/*
 * Collects chat and call state reported from elsewhere and raises StatusUpdatedEvent when it
 * changes. The state covers accepted, incoming, conference and terminated call IDs, IM messages,
 * typing indicators and presence tag notifications. Every Add method and Clear take one private
 * lock, so readers of the public lists should lock SyncRoot too. Events are raised while that lock
 * is held. Clear empties everything at once, presumably after a consumer has taken the accumulated
 * updates.
 */
using DRANOTRA.Common.DataContracts;
using DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts;
using DRANOTRA.Kernel.Common.Chat.Contracts.Interfaces;
using DRANOTRA.Kernel.Common.Log;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DRANOTRA.Kernel.Chat.Impl
{
    public class ConversationHandler
    {
        /// <summary>
        /// A single logger is shared by all instances, named after this class.
        /// </summary>
        private static readonly ILog log = LogManagerWrapper.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Raised with StatusChangedEvent set whenever a tracked collection gains an entry, except
        /// by AddRemoteComposing.
        /// </summary>
        public event EventHandler<StatusUpdatedEventArgs> StatusUpdatedEvent;

        public List<string> AcceptedCalls { get; private set; }
        /// <summary>
        /// Each pair holds a call ID as its key and the sender as its value.
        /// </summary>
        public List<KeyValuePair<string,string>> IncomingCalls { get; private set; }
        public List<KeyValuePair<string,string>> IncomingConferenceCalls { get; private set; }
        public List<string> TerminatedCalls { get; private set; }
        public List<RemoteComposing> RemoteComposingStates { get; set; }
        public List<IMMessage> Messages { get; private set; }
        public List<TagNotification> TagNotifications { get; set; }

        private object @lock = new object();
        /// <summary>
        /// External code that enumerates or reads the lists should lock on this object, the same
        /// one the Add methods and Clear use.
        /// </summary>
        public object SyncRoot { get { return @lock; } }
        
        public ConversationHandler()
        {
            // Set up all collections
            AcceptedCalls = new List<string>();
            IncomingCalls = new List<KeyValuePair<string, string>>();
            IncomingConferenceCalls = new List<KeyValuePair<string, string>>();
            TerminatedCalls = new List<string>();
            RemoteComposingStates = new List<RemoteComposing>();
            Messages = new List<IMMessage>();
            TagNotifications = new List<TagNotification>();
        }

        protected virtual void OnStatusUpdatedEvent(StatusUpdatedEventArgs e)
        {
            // Copying the delegate first avoids a null call if the last subscriber detaches
            // between the check and the invocation.
            var handler = StatusUpdatedEvent;
            if (handler != null)
                handler(this, e);
        }

        public void AddAcceptedCall(string callID)
        {
            log.DebugFormat("Added Accepted Call {0}", callID);
            lock (@lock)
            {                
                if (!AcceptedCalls.Contains(callID))
                {
                    AcceptedCalls.Add(callID);
                    // The handler runs while the lock is held. A handler that waits on another
                    // thread which then locks SyncRoot would deadlock.
                    OnStatusUpdatedEvent(new StatusUpdatedEventArgs() { StatusChangedEvent = true });
                }
            }
        }

        public void AddIncomingCall(string callID, string sender)
        {
            log.DebugFormat("Added Incoming call {0}", callID);
            lock (@lock)
            {
                // Duplicates are detected by call ID alone. A repeat with a different sender is
                // dropped, and the first sender is kept.
                if (!IncomingCalls.Any(kvp => kvp.Key == callID))
                {
                    IncomingCalls.Add(new KeyValuePair<string, string>(callID, sender));
                    OnStatusUpdatedEvent(new StatusUpdatedEventArgs() { StatusChangedEvent = true });
                }
            }
        }

        public void AddIncomingConferenceCall(string callID, string sender)
        {
            log.DebugFormat("Added Incoming conference call {0}", callID);
            lock (@lock)
            {
                if (!IncomingConferenceCalls.Any(kvp => kvp.Key == callID))
                {
                    IncomingConferenceCalls.Add(new KeyValuePair<string, string>(callID, sender));
                    OnStatusUpdatedEvent(new StatusUpdatedEventArgs() { StatusChangedEvent = true });
                }
            }
        }

        public void AddTerminatedCall(string callID)
        {
            log.DebugFormat("Added terminated call {0}", callID);
            lock (@lock)
            {
                if (!TerminatedCalls.Contains(callID))
                {
                    TerminatedCalls.Add(callID);
                    OnStatusUpdatedEvent(new StatusUpdatedEventArgs() { StatusChangedEvent = true });
                }
            }
        }

        public void AddIMMessage(IMMessage message)
        {
            // The message is dereferenced for logging before the lock is taken.
            log.DebugFormat("Added IM message on call {0}", message.Call);
            lock (@lock)
            {
                // Messages are never de-duplicated; each call appends one entry and raises the
                // event.
                Messages.Add(message);
                OnStatusUpdatedEvent(new StatusUpdatedEventArgs() { StatusChangedEvent = true });
            }
        }

        // Replaces the old one if it exists
        public void AddRemoteComposing(RemoteComposing rc)
        {
            lock (@lock)
            {
                // Only strictly older entries for the same call and participant are removed. If an
                // entry with an equal or later Received time exists, it stays and rc is added
                // beside it. No status event is raised here.
                RemoteComposingStates.RemoveAll(r => r.CallId == rc.CallId
                                                  && r.RemoteParticipantDisplayName == rc.RemoteParticipantDisplayName
                                                  && r.Received < rc.Received);
                RemoteComposingStates.Add(rc);
                log.DebugFormat("Added remotecompsing state {0} on {1}", rc.ComposingState, rc.CallId);
            }
        }

        public void AddTagNotification(TagNotification notification)
        {
            lock (@lock)
            {
                // One notification is kept per sender, whatever its age, so the latest call wins.
                // For example, sender A Available followed by sender A Busy leaves only Busy.
                TagNotifications.RemoveAll(tn => tn.Sender == notification.Sender);
                TagNotifications.Add(notification);
                OnStatusUpdatedEvent(new StatusUpdatedEventArgs() { StatusChangedEvent = true });
                log.DebugFormat("{0} is now {1}", notification.Sender, notification.PresenceStatus);
            }
        }

        /// <summary>
        /// Clearing raises no status event.
        /// </summary>
        public void Clear()
        {
            log.DebugFormat("IMUpdates received, clear");
            lock (@lock)
            {
                AcceptedCalls.Clear();
                IncomingCalls.Clear();
                IncomingConferenceCalls.Clear();
                TerminatedCalls.Clear();
                RemoteComposingStates.Clear();
                Messages.Clear();
                TagNotifications.Clear();
            }
        }
    }
}
