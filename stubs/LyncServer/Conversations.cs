// Stand-in for the conversation, IM, conference and audio/video call classes of Microsoft's UCMA API
// (Microsoft.Rtc.Collaboration, .AudioVideo) that the chat service (013) calls, served by the
// in-process Lync stand-in: an IM call or conference invitation to a signed-in user rings every
// endpoint of that user (the first to accept takes it, the others' offer ends), messages and
// composing state flow between the parties, and a session escalated to a conference keeps its
// participants, roles and lock. An audio/video call reaches any number (telephony is not rebuilt)
// and its transfer is recorded on the platform.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Microsoft.Rtc.Signaling;
using Microsoft.Rtc.Sip;

namespace Microsoft.Rtc.Collaboration
{
    public enum ConversationState { Idle, Active, Established, Terminated }

    public enum ConferencingRole { None, Attendee, Leader }

    public enum ConferenceAccessLevel { Everyone, Locked }

    public enum LobbyBypass { Disabled }

    /// <summary>The chat code picks the assignment by number.</summary>
    [Flags]
    public enum AutomaticLeaderAssignment { }

    public enum JoinMode { Default, FromExistingTextSession }

    public enum ConferenceInvitationState { ExternalPending, Accepted, Terminated }

    /// <summary>Numbered like the chat code's own InstantMessageState, which it casts from this.</summary>
    public enum CallState { Idle = 0, Incoming = 1, Establishing = 2, Established = 3, Transferring = 5, Terminating = 7, Terminated = 8 }

    public enum MediaFlowState { Idle, Active, Terminated }

    public enum ComposingState { Idle, Active }

    public class ToastMessage
    {
        public ToastMessage(string message) { Message = message; }

        public string Message { get; private set; }
    }

    public class CallEstablishOptions
    {
        public TimeSpan MaximumEstablishTime { get; set; }
    }

    public class CallTransferOptions
    {
        public TimeSpan MaximumTransferTime { get; set; }
    }

    public class ConferenceJoinOptions
    {
        public JoinMode JoinMode { get; set; }
    }

    public class ConferenceInvitationDeliverOptions
    {
        public ToastMessage ToastMessage { get; set; }
    }

    public class ConversationParticipant
    {
        internal ConversationParticipant(string uri, ConferencingRole role) { Uri = uri; DisplayName = uri; Role = role; }

        public string Uri { get; private set; }
        /// <summary>No names are published here, so a participant shows its address.</summary>
        public string DisplayName { get; private set; }
        public ConferencingRole Role { get; private set; }
    }

    public class CallStateChangedEventArgs : EventArgs
    {
        internal CallStateChangedEventArgs(CallState state) { State = state; }

        public CallState State { get; private set; }
    }

    public class EscalateToConferenceRequestedEventArgs : EventArgs { }

    public class ParticipantAttendanceChangedEventArgs : EventArgs
    {
        internal ParticipantAttendanceChangedEventArgs(IList<ConversationParticipant> added, IList<ConversationParticipant> removed)
        {
            Added = new Collection<ConversationParticipant>(added);
            Removed = new Collection<ConversationParticipant>(removed);
        }

        public Collection<ConversationParticipant> Added { get; private set; }
        public Collection<ConversationParticipant> Removed { get; private set; }
    }

    public class ParticipantPropertiesChangedEventArgs : EventArgs
    {
        internal ParticipantPropertiesChangedEventArgs(ConversationParticipant participant, params string[] names) { Participant = participant; ChangedPropertyNames = names; }

        internal ConversationParticipant Participant { get; private set; }
        public IEnumerable<string> ChangedPropertyNames { get; private set; }
    }

    public class ConferenceSessionProperties
    {
        internal ConferenceSessionProperties(ConferenceAccessLevel accessLevel) { AccessLevel = accessLevel; }

        public ConferenceAccessLevel AccessLevel { get; private set; }
    }

    public class PropertiesChangedEventArgs<T> : EventArgs
    {
        internal PropertiesChangedEventArgs(T properties) { Properties = properties; }

        public T Properties { get; private set; }
    }

    public class InstantMessageData
    {
        private readonly string body;

        internal InstantMessageData(string body) { this.body = body; }

        public string GetMessageBodyString() { return body; }
    }

    public class InstantMessageReceivedEventArgs : EventArgs
    {
        internal InstantMessageReceivedEventArgs(ConversationParticipant sender, string text, string messageId)
        {
            Sender = sender;
            TextBody = text;
            MessageData = new InstantMessageData(text);
            MessageId = messageId;
        }

        public ConversationParticipant Sender { get; private set; }
        public bool HasTextBody { get { return TextBody != null; } }
        public string TextBody { get; private set; }
        public InstantMessageData MessageData { get; private set; }
        public string MessageId { get; private set; }
    }

    public class ComposingStateChangedEventArgs : EventArgs
    {
        internal ComposingStateChangedEventArgs(ConversationParticipant participant, ComposingState state) { Participant = participant; ComposingState = state; }

        public ConversationParticipant Participant { get; private set; }
        public ComposingState ComposingState { get; private set; }
    }

    public class ConferenceInvitationReceivedEventArgs : EventArgs
    {
        internal ConferenceInvitationReceivedEventArgs(ConferenceInvitation invitation, ToastMessage toast, ConversationParticipant remote)
        {
            Invitation = invitation;
            ToastMessage = toast;
            RemoteParticipant = remote;
        }

        public ConferenceInvitation Invitation { get; private set; }
        public ToastMessage ToastMessage { get; private set; }
        public ConversationParticipant RemoteParticipant { get; private set; }
    }

    /// <summary>One IM session on the server: two parties, or a conference once someone joins it as one.</summary>
    internal class Meeting
    {
        internal Meeting(string id) { Id = id; }

        internal readonly string Id;
        internal string ConferenceUri;
        internal ConferenceAccessLevel AccessLevel = ConferenceAccessLevel.Everyone;
        /// <summary>The conversations whose IM call is in the session (or, for the caller, being set up).</summary>
        internal readonly List<Conversation> Members = new List<Conversation>();
        /// <summary>The conversations joined to the conference, with their roles.</summary>
        internal readonly Dictionary<Conversation, ConferencingRole> Joined = new Dictionary<Conversation, ConferencingRole>();

        internal bool IsConference { get { return ConferenceUri != null; } }
    }

    public class Conversation
    {
        internal readonly LocalEndpoint Endpoint;
        internal Meeting Meeting;
        internal InstantMessagingCall ImCall;
        /// <summary>For a conversation made by an invitation: the inviter's delivery, done once this side's call is in.</summary>
        internal Op PendingDelivery;

        public Conversation(LocalEndpoint endpoint) : this(endpoint, Guid.NewGuid().ToString("N"), null) { }

        internal Conversation(LocalEndpoint endpoint, string id, Meeting meeting)
        {
            Endpoint = endpoint;
            Id = id;
            Meeting = meeting;
            ConferenceSession = new ConferenceSession(this);
        }

        internal object Sync { get { return Endpoint.Platform.Sync; } }

        public string Id { get; private set; }
        public ConversationState State { get; internal set; }
        public ConferenceSession ConferenceSession { get; private set; }

        public ConversationParticipant LocalParticipant { get { lock (Sync) return Participant(this); } }

        public Collection<ConversationParticipant> RemoteParticipants
        {
            get
            {
                lock (Sync)
                    return new Collection<ConversationParticipant>(Meeting == null ? new List<ConversationParticipant>()
                        : Meeting.Members.Where(m => m != this).Select(Participant).ToList());
            }
        }

        public event EventHandler<EscalateToConferenceRequestedEventArgs> EscalateToConferenceRequested;
        public event EventHandler<ParticipantAttendanceChangedEventArgs> RemoteParticipantAttendanceChanged;
        public event EventHandler<ParticipantPropertiesChangedEventArgs> ParticipantPropertiesChanged;

        internal ConversationParticipant Participant(Conversation member)
        {
            ConferencingRole role = ConferencingRole.None;
            if (Meeting != null) Meeting.Joined.TryGetValue(member, out role);
            return new ConversationParticipant(member.Endpoint.OwnerUri, role);
        }

        /// <summary>Moves this side into the conference it joined and asks the other parties to follow.</summary>
        public IAsyncResult BeginEscalateToConference(AsyncCallback callback, object state)
        {
            return Op.Run(callback, state, () =>
            {
                List<Conversation> asked;
                lock (Sync)
                {
                    if (Meeting == null || !Meeting.Joined.ContainsKey(this)) throw new InvalidOperationException("Join the conference before escalating.");
                    State = ConversationState.Established;
                    asked = Meeting.Members.Where(m => !Meeting.Joined.ContainsKey(m)).ToList();
                }
                foreach (var other in asked)
                {
                    var party = other;
                    Server.Post(() => party.Raise(party.EscalateToConferenceRequested, new EscalateToConferenceRequestedEventArgs()));
                }
            });
        }

        public void EndEscalateToConference(IAsyncResult result) { Op.End(result); }

        /// <summary>Ends this side's IM call and leaves the conference.</summary>
        public IAsyncResult BeginTerminate(AsyncCallback callback, object state) { return Op.Run(callback, state, () => Leave(true)); }

        public void EndTerminate(IAsyncResult result) { Op.End(result); }

        /// <summary>
        /// Takes this side's IM call out of the session. In a two-party session the other side's call
        /// ends too; in a conference the others see this participant leave.
        /// </summary>
        internal void Leave(bool wholeConversation)
        {
            var raise = new List<Action>();
            var told = new List<Conversation>();
            ConversationParticipant gone = null;
            lock (Sync)
            {
                var meeting = Meeting;
                if (meeting != null && meeting.Members.Contains(this))
                {
                    gone = Participant(this);
                    if (meeting.IsConference)
                    {
                        meeting.Members.Remove(this);
                        told.AddRange(meeting.Members);
                        raise.Add(ImCall.Move(CallState.Terminated));
                    }
                    else
                    {
                        foreach (var member in meeting.Members)
                        {
                            member.State = ConversationState.Terminated;
                            raise.Add(member.ImCall.Move(CallState.Terminated));
                        }
                        meeting.Members.Clear();
                    }
                }
                else if (ImCall != null && ImCall.State != CallState.Terminated)
                    raise.Add(ImCall.Move(CallState.Terminated));
                if (wholeConversation)
                {
                    if (meeting != null) meeting.Joined.Remove(this);
                    State = ConversationState.Terminated;
                }
            }
            foreach (var action in raise) action();
            foreach (var other in told)
                other.Raise(other.RemoteParticipantAttendanceChanged, new ParticipantAttendanceChangedEventArgs(new ConversationParticipant[0], new[] { gone }));
        }

        internal void Raise<T>(EventHandler<T> handler, T e) where T : EventArgs
        {
            if (handler != null) Server.Guard(() => handler(this, e));
        }

        internal void RaiseAttendance(ParticipantAttendanceChangedEventArgs e) { Raise(RemoteParticipantAttendanceChanged, e); }

        internal void RaiseProperties(ParticipantPropertiesChangedEventArgs e) { Raise(ParticipantPropertiesChanged, e); }
    }

    public class ConferenceSession
    {
        private readonly Conversation conversation;

        internal ConferenceSession(Conversation conversation) { this.conversation = conversation; }

        public string ConferenceUri { get { lock (conversation.Sync) return conversation.Meeting == null ? null : conversation.Meeting.ConferenceUri; } }

        public ConferenceAccessLevel AccessLevel
        {
            get { lock (conversation.Sync) return conversation.Meeting == null ? ConferenceAccessLevel.Everyone : conversation.Meeting.AccessLevel; }
        }

        public event EventHandler<PropertiesChangedEventArgs<ConferenceSessionProperties>> PropertiesChanged;

        /// <summary>
        /// Joins the conference this conversation belongs to. A conversation without one (or in a
        /// two-party session) makes it a conference with itself as leader; a locked one admits no one new.
        /// </summary>
        public IAsyncResult BeginJoin(ConferenceJoinOptions options, AsyncCallback callback, object state)
        {
            return Op.Run(callback, state, () =>
            {
                lock (conversation.Sync)
                {
                    conversation.Endpoint.RequireEstablished();
                    var meeting = conversation.Meeting ?? (conversation.Meeting = new Meeting(conversation.Id));
                    if (meeting.Joined.ContainsKey(conversation)) return;
                    var role = ConferencingRole.Attendee;
                    if (!meeting.IsConference)
                    {
                        // This URI is the leader's address plus ';conference=' and the meeting ID,
                        // not the focus URI form a real Lync server issues, so nothing should be
                        // read from its shape.
                        meeting.ConferenceUri = conversation.Endpoint.OwnerUri + ";conference=" + meeting.Id;
                        role = ConferencingRole.Leader;
                    }
                    else if (meeting.AccessLevel == ConferenceAccessLevel.Locked)
                        throw new OperationFailureException("The conference is locked.");
                    meeting.Joined[conversation] = role;
                }
            });
        }

        public void EndJoin(IAsyncResult result) { Op.End(result); }

        public IAsyncResult BeginModifyConferenceConfiguration(ConferenceAccessLevel accessLevel, LobbyBypass lobbyBypass,
            AutomaticLeaderAssignment automaticLeaderAssignment, AsyncCallback callback, object state)
        {
            // Only the access level is applied; the lobby-bypass and leader-assignment arguments
            // are ignored here, whereas the real call also sets them on the conference.
            return SetAccess(accessLevel, callback, state);
        }

        public void EndModifyConferenceConfiguration(IAsyncResult result) { Op.End(result); }

        public IAsyncResult BeginLockConference(AsyncCallback callback, object state) { return SetAccess(ConferenceAccessLevel.Locked, callback, state); }

        public void EndLockConference(IAsyncResult result) { Op.End(result); }

        public IAsyncResult BeginUnlockConference(AsyncCallback callback, object state) { return SetAccess(ConferenceAccessLevel.Everyone, callback, state); }

        public void EndUnlockConference(IAsyncResult result) { Op.End(result); }

        /// <summary>The ejected participant's call ends; the others see it leave.</summary>
        public IAsyncResult BeginEject(ConversationParticipant participant, AsyncCallback callback, object state)
        {
            return Op.Run(callback, state, () =>
            {
                Conversation target;
                lock (conversation.Sync)
                    target = Leader().Members.FirstOrDefault(m => m != conversation && Server.Same(m.Endpoint.OwnerUri, participant.Uri));
                if (target == null) throw new OperationFailureException(participant.Uri + " is not in the conference.");
                target.Leave(true);
            });
        }

        public void EndEject(IAsyncResult result) { Op.End(result); }

        public IAsyncResult BeginModifyRole(ConversationParticipant participant, ConferencingRole role, AsyncCallback callback, object state)
        {
            return Op.Run(callback, state, () =>
            {
                List<Conversation> members;
                ConversationParticipant changed;
                lock (conversation.Sync)
                {
                    var meeting = Leader();
                    var target = meeting.Joined.Keys.FirstOrDefault(m => Server.Same(m.Endpoint.OwnerUri, participant.Uri));
                    if (target == null) throw new OperationFailureException(participant.Uri + " is not in the conference.");
                    meeting.Joined[target] = role;
                    changed = conversation.Participant(target);
                    members = meeting.Members.ToList();
                }
                foreach (var member in members) member.RaiseProperties(new ParticipantPropertiesChangedEventArgs(changed, "Role"));
            });
        }

        public void EndModifyRole(IAsyncResult result) { Op.End(result); }

        private IAsyncResult SetAccess(ConferenceAccessLevel level, AsyncCallback callback, object state)
        {
            return Op.Run(callback, state, () =>
            {
                List<Conversation> members;
                lock (conversation.Sync)
                {
                    var meeting = Leader();
                    meeting.AccessLevel = level;
                    members = meeting.Members.ToList();
                }
                foreach (var member in members)
                {
                    var handler = member.ConferenceSession.PropertiesChanged;
                    if (handler != null) Server.Guard(() => handler(member.ConferenceSession, new PropertiesChangedEventArgs<ConferenceSessionProperties>(new ConferenceSessionProperties(level))));
                }
            });
        }

        /// <summary>The conference, if this side has joined it as a leader (under Sync).</summary>
        private Meeting Leader()
        {
            ConferencingRole role;
            var meeting = conversation.Meeting;
            if (meeting == null || !meeting.IsConference || !meeting.Joined.TryGetValue(conversation, out role) || role != ConferencingRole.Leader)
                throw new OperationFailureException("Only a leader of the conference can do this.");
            return meeting;
        }
    }

    public class ConferenceInvitation
    {
        public ConferenceInvitation(Conversation conversation) { Conversation = conversation; }

        public Conversation Conversation { get; private set; }
        public ConferenceInvitationState State { get; private set; }
        public string ConferenceUri { get { return Conversation.ConferenceSession.ConferenceUri; } }

        /// <summary>For a received invitation: the invitations the same delivery rang, one per endpoint of the invitee.</summary>
        private List<ConferenceInvitation> offers;

        /// <summary>
        /// Rings every endpoint of the invitee with an invitation to this conversation's conference;
        /// done once the invitee's IM call is in the conference.
        /// </summary>
        public IAsyncResult BeginDeliver(string destinationUri, ConferenceInvitationDeliverOptions options, AsyncCallback callback, object state)
        {
            var op = new Op(callback, state);
            Server.Post(() =>
            {
                try
                {
                    var received = new List<ConferenceInvitation>();
                    ConversationParticipant from;
                    lock (Conversation.Sync)
                    {
                        var meeting = Conversation.Meeting;
                        if (meeting == null || !meeting.Joined.ContainsKey(Conversation)) throw new InvalidOperationException("Join the conference before inviting.");
                        foreach (var invitee in Conversation.Endpoint.Platform.EndpointsOf(destinationUri))
                            received.Add(new ConferenceInvitation(new Conversation(invitee, meeting.Id, meeting) { PendingDelivery = op }) { offers = received });
                        if (received.Count == 0) throw new FailureResponseException(480, destinationUri + " is not signed in.");
                        from = Conversation.Participant(Conversation);
                    }
                    foreach (var invitation in received)
                    {
                        var args = new ConferenceInvitationReceivedEventArgs(invitation, options == null ? null : options.ToastMessage, from);
                        Server.Guard(() => invitation.Conversation.Endpoint.RaiseInvitation(args));
                    }
                }
                catch (Exception e) { op.Complete(null, e); }
            });
            return op;
        }

        public void EndDeliver(IAsyncResult result) { Op.End(result); }

        public IAsyncResult BeginAccept(AsyncCallback callback, object state)
        {
            return Op.Run(callback, state, () =>
            {
                lock (Conversation.Sync)
                {
                    if (State != ConferenceInvitationState.ExternalPending || Conversation.PendingDelivery == null)
                        throw new InvalidOperationException("The invitation is " + State + ".");
                    State = ConferenceInvitationState.Accepted;
                    foreach (var other in offers.Where(i => i != this))
                    {
                        other.State = ConferenceInvitationState.Terminated;
                        other.Conversation.PendingDelivery = null;
                    }
                }
            });
        }

        public void EndAccept(IAsyncResult result) { Op.End(result); }
    }

    public abstract class Call
    {
        protected Call(Conversation conversation)
        {
            Conversation = conversation;
            CallId = Guid.NewGuid().ToString("N");
        }

        internal object Sync { get { return Conversation.Sync; } }

        public Conversation Conversation { get; private set; }
        public string CallId { get; private set; }
        public CallState State { get; private set; }

        public event EventHandler<CallStateChangedEventArgs> StateChanged;

        /// <summary>Sets the state (under Sync) and returns the raising of StateChanged, to run outside it.</summary>
        internal Action Move(CallState state)
        {
            State = state;
            if (state == CallState.Terminated) Ended();
            var args = new CallStateChangedEventArgs(state);
            return () =>
            {
                var handler = StateChanged;
                if (handler != null) Server.Guard(() => handler(this, args));
            };
        }

        internal virtual void Ended() { }

        /// <summary>
        /// Both call types here ignore the options, MaximumEstablishTime included, so an IM call
        /// nobody answers stays Establishing; the real call fails once that time runs out.
        /// </summary>
        public IAsyncResult BeginEstablish(string destinationUri, CallEstablishOptions options, AsyncCallback callback, object state)
        {
            var op = new Op(callback, state);
            Server.Post(() =>
            {
                try { Dial(destinationUri, options, op); }
                catch (Exception e) { op.Complete(null, e); }
            });
            return op;
        }

        /// <summary>Establishes the call into the conference its conversation has joined.</summary>
        public IAsyncResult BeginEstablish(AsyncCallback callback, object state)
        {
            var op = new Op(callback, state);
            Server.Post(() =>
            {
                try { EnterConference(op); }
                catch (Exception e) { op.Complete(null, e); }
            });
            return op;
        }

        public void EndEstablish(IAsyncResult result) { Op.End(result); }

        internal abstract void Dial(string destinationUri, CallEstablishOptions options, Op op);

        /// <summary>
        /// Only an IM call joins a conference here, while the real AudioVideoCall can also be
        /// established into a conference's audio/video session.
        /// </summary>
        internal virtual void EnterConference(Op op) { throw new InvalidOperationException("Only an IM call joins a conference here."); }

        /// <summary>Answers an incoming call; the caller's establish completes after this side's accept.</summary>
        public IAsyncResult BeginAccept(AsyncCallback callback, object state)
        {
            var op = new Op(callback, state);
            Server.Post(() =>
            {
                Op caller;
                try { caller = Answer(); }
                catch (Exception e) { op.Complete(null, e); return; }
                op.Complete(null, null);
                caller.Complete(null, null);
            });
            return op;
        }

        public void EndAccept(IAsyncResult result) { Op.End(result); }

        internal virtual Op Answer() { throw new InvalidOperationException("The call is " + State + "."); }

        public IAsyncResult BeginTerminate(AsyncCallback callback, object state)
        {
            return Op.Run(callback, state, () =>
            {
                if (Conversation.ImCall == this) { Conversation.Leave(false); return; }
                Action raise;
                lock (Sync)
                {
                    if (State == CallState.Terminated) return;
                    raise = Move(CallState.Terminated);
                }
                raise();
            });
        }

        public void EndTerminate(IAsyncResult result) { Op.End(result); }
    }

    public class InstantMessagingCall : Call
    {
        /// <summary>For an incoming call: the caller's establish, answered by Accept or Decline.</summary>
        private Op caller;
        /// <summary>For an incoming call: the calls the same establish rang, one per endpoint of the callee.</summary>
        private List<InstantMessagingCall> offers;

        public InstantMessagingCall(Conversation conversation) : base(conversation) { }

        public InstantMessagingFlow Flow { get; private set; }

        internal override void Ended() { if (Flow != null) Flow.State = MediaFlowState.Terminated; }

        /// <summary>
        /// Rings every endpoint of the callee that registered an IM handler; 480 if the callee is not
        /// signed in. The first to accept takes the call.
        /// </summary>
        internal override void Dial(string destinationUri, CallEstablishOptions options, Op op)
        {
            var ringing = new List<InstantMessagingCall>();
            Action raise;
            lock (Sync)
            {
                Conversation.Endpoint.RequireEstablished();
                if (State != CallState.Idle || Conversation.Meeting != null) throw new InvalidOperationException("The call is " + State + ".");
                var callees = Conversation.Endpoint.Platform.EndpointsOf(destinationUri).Where(e => e.Handler<InstantMessagingCall>() != null).ToList();
                if (callees.Count == 0) throw new FailureResponseException(480, destinationUri + " is not signed in.");
                var meeting = new Meeting(Conversation.Id);
                meeting.Members.Add(Conversation);
                Conversation.Meeting = meeting;
                Conversation.ImCall = this;
                raise = Move(CallState.Establishing);
                foreach (var callee in callees)
                {
                    var other = new Conversation(callee, meeting.Id, meeting);
                    var incoming = new InstantMessagingCall(other) { caller = op, offers = ringing };
                    incoming.Move(CallState.Incoming);
                    other.ImCall = incoming;
                    ringing.Add(incoming);
                }
            }
            raise();
            var from = new ConversationParticipant(Conversation.Endpoint.OwnerUri, ConferencingRole.None);
            foreach (var incoming in ringing)
            {
                var callee = incoming.Conversation.Endpoint;
                Server.Guard(() => callee.Handler<InstantMessagingCall>()(callee, new CallReceivedEventArgs<InstantMessagingCall>(incoming, null, from)));
            }
        }

        /// <summary>Ends this incoming call's offer on the callee's other endpoints (under Sync); returns the raisings.</summary>
        private IEnumerable<Action> EndOtherOffers()
        {
            return offers.Where(c => c != this && c.State == CallState.Incoming).Select(c =>
            {
                c.caller = null;
                c.Conversation.State = ConversationState.Terminated;
                return c.Move(CallState.Terminated);
            }).ToList();
        }

        internal override Op Answer()
        {
            var raise = new List<Action>();
            Op answered;
            lock (Sync)
            {
                var meeting = Conversation.Meeting;
                if (State != CallState.Incoming || caller == null || meeting.Members.Count != 1 || meeting.Members[0].ImCall.State != CallState.Establishing)
                    throw new InvalidOperationException("The call is " + State + ".");
                meeting.Members.Add(Conversation);
                foreach (var member in meeting.Members)
                {
                    member.State = ConversationState.Active;
                    member.ImCall.Flow = new InstantMessagingFlow(member.ImCall) { State = MediaFlowState.Active };
                    raise.Add(member.ImCall.Move(CallState.Established));
                }
                raise.AddRange(EndOtherOffers());
                answered = caller;
                caller = null;
            }
            foreach (var action in raise) action();
            return answered;
        }

        /// <summary>Ends the offer on every endpoint of the callee, as a global (6xx) decline does; the caller's establish fails.</summary>
        public void Decline(CallDeclineOptions options)
        {
            var raise = new List<Action>();
            Op answered;
            lock (Sync)
            {
                if (State != CallState.Incoming || caller == null) throw new InvalidOperationException("The call is " + State + ".");
                foreach (var member in Conversation.Meeting.Members)
                {
                    member.State = ConversationState.Terminated;
                    raise.Add(member.ImCall.Move(CallState.Terminated));
                }
                Conversation.Meeting.Members.Clear();
                raise.AddRange(EndOtherOffers());
                raise.Add(Move(CallState.Terminated));
                answered = caller;
                caller = null;
            }
            Server.Post(() =>
            {
                foreach (var action in raise) action();
                answered.Complete(null, new FailureResponseException(options.ResponseCode, "The call was declined."));
            });
        }

        internal override void EnterConference(Op op)
        {
            var raise = new List<Action>();
            List<Conversation> others;
            ConversationParticipant joined;
            Op delivery;
            lock (Sync)
            {
                var meeting = Conversation.Meeting;
                if (meeting == null || !meeting.Joined.ContainsKey(Conversation)) throw new InvalidOperationException("Join the conference first.");
                if (State != CallState.Idle) throw new InvalidOperationException("The call is " + State + ".");
                others = meeting.Members.ToList();
                meeting.Members.Add(Conversation);
                Conversation.ImCall = this;
                Conversation.State = ConversationState.Established;
                Flow = new InstantMessagingFlow(this) { State = MediaFlowState.Active };
                raise.Add(Move(CallState.Established));
                joined = Conversation.Participant(Conversation);
                delivery = Conversation.PendingDelivery;
                Conversation.PendingDelivery = null;
            }
            foreach (var action in raise) action();
            op.Complete(null, null);
            foreach (var other in others)
                other.RaiseAttendance(new ParticipantAttendanceChangedEventArgs(new[] { joined }, new ConversationParticipant[0]));
            if (delivery != null) delivery.Complete(null, null);
        }
    }

    public class InstantMessagingFlow
    {
        private readonly InstantMessagingCall call;
        private ComposingState localComposingState;

        internal InstantMessagingFlow(InstantMessagingCall call) { this.call = call; }

        public MediaFlowState State { get; internal set; }

        public event EventHandler<InstantMessageReceivedEventArgs> MessageReceived;
        public event EventHandler<ComposingStateChangedEventArgs> RemoteComposingStateChanged;

        /// <summary>Setting it tells the other parties of the session.</summary>
        public ComposingState LocalComposingState
        {
            get { return localComposingState; }
            set
            {
                localComposingState = value;
                var me = Me();
                var others = Others();
                Server.Post(() =>
                {
                    foreach (var flow in others)
                    {
                        var handler = flow.RemoteComposingStateChanged;
                        if (handler != null) Server.Guard(() => handler(flow, new ComposingStateChangedEventArgs(me, value)));
                    }
                });
            }
        }

        /// <summary>Hands the message to every other party of the session.</summary>
        public IAsyncResult BeginSendInstantMessage(string textBody, AsyncCallback callback, object state)
        {
            return Op.Run(callback, state, () =>
            {
                if (State != MediaFlowState.Active) throw new InvalidOperationException("The flow is " + State + ".");
                var me = Me();
                foreach (var flow in Others())
                {
                    var handler = flow.MessageReceived;
                    if (handler != null) Server.Guard(() => handler(flow, new InstantMessageReceivedEventArgs(me, textBody, Guid.NewGuid().ToString("N"))));
                }
            });
        }

        public void EndSendInstantMessage(IAsyncResult result) { Op.End(result); }

        /// <summary>
        /// Both delivery notifications only write a trace line here, and nothing reaches the sender
        /// of the message; the real flow sends the notification to that party.
        /// </summary>
        public IAsyncResult BeginSendSuccessDeliveryNotification(string messageId, AsyncCallback callback, object state)
        {
            return Op.Run(callback, state, () => System.Diagnostics.Trace.TraceInformation("{0} delivered message {1}", call.Conversation.Endpoint.OwnerUri, messageId));
        }

        public void EndSendSuccessDeliveryNotification(IAsyncResult result) { Op.End(result); }

        public IAsyncResult BeginSendFailureDeliveryNotification(string messageId, int responseCode, AsyncCallback callback, object state)
        {
            return Op.Run(callback, state, () => System.Diagnostics.Trace.TraceWarning("{0} failed message {1} ({2})", call.Conversation.Endpoint.OwnerUri, messageId, responseCode));
        }

        public void EndSendFailureDeliveryNotification(IAsyncResult result) { Op.End(result); }

        private ConversationParticipant Me()
        {
            lock (call.Sync) return call.Conversation.Participant(call.Conversation);
        }

        private List<InstantMessagingFlow> Others()
        {
            lock (call.Sync)
            {
                var meeting = call.Conversation.Meeting;
                return meeting == null ? new List<InstantMessagingFlow>() : meeting.Members
                    .Where(m => m != call.Conversation && m.ImCall != null && m.ImCall.Flow != null && m.ImCall.Flow.State == MediaFlowState.Active)
                    .Select(m => m.ImCall.Flow).ToList();
            }
        }
    }
}

namespace Microsoft.Rtc.Collaboration.AudioVideo
{
    public class AudioVideoCall : Call
    {
        private string connectedTo;

        public AudioVideoCall(Conversation conversation) : base(conversation) { }

        /// <summary>Telephony is not rebuilt: the gateway answers any valid number or address.</summary>
        internal override void Dial(string destinationUri, CallEstablishOptions options, Op op)
        {
            new RealTimeAddress(destinationUri);
            Action raise;
            lock (Sync)
            {
                Conversation.Endpoint.RequireEstablished();
                if (State != CallState.Idle) throw new InvalidOperationException("The call is " + State + ".");
                connectedTo = destinationUri;
                raise = Move(CallState.Established);
            }
            raise();
            op.Complete(null, null);
        }

        /// <summary>Hands the connected party over to the target; the transfer is recorded and this leg ends.</summary>
        public IAsyncResult BeginTransfer(string targetUri, CallTransferOptions options, AsyncCallback callback, object state)
        {
            return Op.Run(callback, state, () =>
            {
                new RealTimeAddress(targetUri);
                Action raise;
                lock (Sync)
                {
                    if (State != CallState.Established) throw new InvalidOperationException("The call is " + State + ".");
                    Conversation.Endpoint.Platform.CallRecords.Add(string.Format("{0}: {1} -> {2}", Conversation.Endpoint.OwnerUri, connectedTo, targetUri));
                    raise = Move(CallState.Terminated);
                }
                raise();
            });
        }

        public void EndTransfer(IAsyncResult result) { Op.End(result); }
    }
}
