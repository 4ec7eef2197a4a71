/*
 * Runs the chat service end to end over net.tcp. ChatFixture starts the authentication, LiveData
 * and chat services in process and signs in two users, and every test in ChatTests shares that
 * service, channel and those sessions. Tests stamp each request with Req, then poll with Until or
 * Await, because presence, contact and call events arrive asynchronously. Await keeps every
 * drained update per ticket, and Taken records call ids already claimed, so later tests can pick
 * out their own events from the shared history. A few tests read private fields of LIPlatform by
 * reflection to act as another client of a user or to read call records.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.ServiceProcess;
using System.Threading;
using DRANOTRA.Kernel.Chat.Impl;
using DRANOTRA.Kernel.Chat.Service;
using DRANOTRA.Kernel.Common.Chat.Contracts;
using DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts;
using DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts.Requests;
using DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts.Responses;
using DRANOTRA.Kernel.Common.Chat.Contracts.ServiceContracts;
using Microsoft.Rtc.Collaboration;
using Xunit;

namespace Backend.Tests
{
    // 014 (chat, hosting 015 over 013 and the Lync stand-in) opened as mono-service does, on 9204, with
    // 004 (AD authentication, 9211) and LiveData's auth and stats services (021, as 020 hosts them, 9215
    // and 9217) in process; called over net.tcp.
    public class ChatFixture : IDisposable
    {
        /// <summary>
        /// Started and stopped by calling its protected OnStart and OnStop through Run, not through
        /// the service control manager.
        /// </summary>
        readonly ServiceBase ad = new DRANOTRA.Kernel.AD.Authentication.ADAuthenticationService.ADAuthService();
        readonly ServiceHost liveAuth = new ServiceHost(typeof(DRANOTRA.Kernel.LiveData.Service.AuthenticationService));
        readonly ServiceHost stats = new ServiceHost(typeof(DRANOTRA.Kernel.LiveData.Service.StatsService));
        readonly ServiceBase chat = new DRANOTRA.Kernel.Chat.LPChatService.ChatService();
        /// <summary>
        /// Every update drained for a ticket, kept because each GetConversationUpdates call empties
        /// the server's queue; entries live as long as the fixture.
        /// </summary>
        readonly Dictionary<string, List<Conversationupdate>> seen = new Dictionary<string, List<Conversationupdate>>();
        public readonly IChatService Chat;
        public readonly InitiateSessionResponse John, Anna;
        /// <summary>
        /// Incoming call ids already claimed by some step, shared by all sessions and tests.
        /// </summary>
        public readonly HashSet<string> Taken = new HashSet<string>();

        public ChatFixture()
        {
            // Set before the authentication service starts; the chat settings below point
            // AuthenticationPort at this same value.
            AppSettings.Set("Port", "9211");
            Run(ad, "OnStart", new object[] { null });
            liveAuth.AddServiceEndpoint(typeof(DRANOTRA.Kernel.Common.LiveData.Contracts.ServiceContracts.IAuthenticationService), new NetTcpBinding(), "net.tcp://localhost:9215/livedataauth");
            stats.AddServiceEndpoint(typeof(DRANOTRA.Kernel.Common.LiveData.Contracts.ServiceContracts.IStatsService), new NetTcpBinding(), "net.tcp://localhost:9217/stats");
            liveAuth.Open();
            stats.Open();
            // Each space-separated token is split on '=' into key and value, so no value may
            // contain a space, and anything after a second '=' would be dropped.
            foreach (var s in ("ChatPort=9204 FriendlyName=LPChatService GRUU=sip:lpchat@localhost;gruu PORT=5061 HomeServer=localhost " +
                "AuthenticationServerName=localhost AuthenticationPort=9211 AuthTimeoutInMinutes=20 LiveDataAuthServer=localhost " +
                "LiveDataAuthPort=9215 LiveDataStatsServer=localhost LiveDataStatsPort=9217").Split(' '))
                AppSettings.Set(s.Split('=')[0], s.Split('=')[1]);
            // The chat service starts only after all its settings are written and the
            // authentication and LiveData hosts are open.
            Run(chat, "OnStart", new object[] { null });
            // One channel is created here and shared by every test; Dispose aborts it.
            Chat = new ChannelFactory<IChatService>(new NetTcpBinding(), "net.tcp://localhost:9204/chat").CreateChannel();
            // 014 starts the communication platform ten seconds after OnStart.
            John = Until(() => SignIn("jdoe", "j"), r => r.RequestOkay == RequestResult.OkaySuccess, 40);
            // Tried only once, because the service already accepted John's sign-in by now.
            Anna = SignIn("asmith", "a");
        }

        /// <summary>
        /// Finds a non-public instance method by name and invokes it; an exception thrown inside
        /// reaches the caller wrapped in TargetInvocationException.
        /// </summary>
        static void Run(ServiceBase service, string method, object[] args)
        {
            service.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, args);
        }

        /// <summary>
        /// The client channel is aborted first, then chat is stopped before authentication, the
        /// reverse of the order they started in, and the WCF hosts are closed last.
        /// </summary>
        public void Dispose()
        {
            ((ICommunicationObject)Chat).Abort();
            foreach (var service in new[] { chat, ad }) Run(service, "OnStop", new object[0]);
            liveAuth.Close();
            stats.Close();
        }

        /// <summary>
        /// Calls get at least once and repeats every 250 ms until done accepts the value or the
        /// deadline passes. It returns the last value either way, so callers must assert on it;
        /// with the default 15 seconds that is about 60 polls plus the time the calls take.
        /// </summary>
        public static T Until<T>(Func<T> get, Func<T, bool> done, int seconds = 15)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            T value;
            while (!done(value = get()) && DateTime.Now < end) Thread.Sleep(250);
            return value;
        }

        /// <summary>
        /// ticketInfo is all that differs between sessions of one user, letting a test open a
        /// second session for someone already signed in.
        /// </summary>
        public InitiateSessionResponse SignIn(string user, string ticketInfo)
        {
            return Chat.InitiateSessionAs(new InitiateSessionAsRequest { UserName = user, TicketIdInformation = ticketInfo, DeviceType = "Phone7", Availability = PresenceStateAvailability.Online });
        }

        /// <summary>
        /// Writes the session's ticket and a fresh request id into the request and returns the same
        /// object, so requests can be built inline.
        /// </summary>
        public T Req<T>(InitiateSessionResponse session, T request) where T : LyncRequest
        {
            request.TicketID = session.Ticket.ID;
            request.RequestID = Guid.NewGuid().ToString();
            return request;
        }

        /// <summary>Polls a session's updates (kept, since each poll drains them) until pick finds something.</summary>
        public T Await<T>(InitiateSessionResponse session, Func<IEnumerable<Conversationupdate>, T> pick, [System.Runtime.CompilerServices.CallerLineNumber] int line = 0) where T : class
        {
            List<Conversationupdate> list;
            // Looks up the kept list by ticket id, so picks see updates from earlier calls and
            // earlier tests on the same session and must filter on call id or content.
            if (!seen.TryGetValue(session.Ticket.ID, out list)) seen[session.Ticket.ID] = list = new List<Conversationupdate>();
            var found = Until(() =>
            {
                var updates = Chat.GetConversationUpdates(session.Ticket.ID).CurrentUpdates;
                // A poll with no updates adds nothing.
                if (updates != null) list.Add(updates);
                return pick(list);
            }, v => v != null);
            // The caller's line number, filled in by CallerLineNumber, names the step that timed
            // out.
            Assert.True(found != null, "Nothing seen by line " + line);
            return found;
        }

        /// <summary>
        /// Flattens one collection from each update; a null collection counts as empty rather than
        /// failing.
        /// </summary>
        public static IEnumerable<T> Of<T>(IEnumerable<Conversationupdate> updates, Func<Conversationupdate, IEnumerable<T>> part)
        {
            return updates.SelectMany(u => part(u) ?? Enumerable.Empty<T>());
        }
    }

    /// <summary>
    /// IClassFixture gives every test the one ChatFixture instance, so the service, the two
    /// sessions and Taken carry over between tests.
    /// </summary>
    public class ChatTests : IClassFixture<ChatFixture>
    {
        readonly ChatFixture f;
        readonly IChatService chat;
        public ChatTests(ChatFixture fixture) { f = fixture; chat = f.Chat; }

        /// <summary>
        /// Only OkaySuccess passes; FAILED, EXPIRED or OkayFail fail the test.
        /// </summary>
        static void Ok(LyncResponse response) { Assert.Equal(RequestResult.OkaySuccess, response.RequestOkay); }

        /// <summary>The first incoming call no earlier step took.</summary>
        string Incoming(InitiateSessionResponse s)
        {
            // Skipping ids in Taken matters because the kept updates still list calls from earlier
            // steps and tests.
            var call = f.Await(s, us => ChatFixture.Of(us, u => u.IncomingCalls).Select(k => k.Key).FirstOrDefault(k => !f.Taken.Contains(k)));
            // Claims the call for every session, so a call ringing on two sessions of one user is
            // returned only once.
            f.Taken.Add(call);
            return call;
        }

        IMMessage Message(InitiateSessionResponse s, string call, string text)
        {
            // Matches on both call id and exact text, because the kept list also holds every
            // earlier message; the message is returned so callers can check its sender.
            return f.Await(s, us => ChatFixture.Of(us, u => u.Messages).FirstOrDefault(m => m.Call == call && m.Content == text));
        }

        LyncResponse Send(InitiateSessionResponse s, string call, string text)
        {
            // The response is not checked here, so callers can expect a failure.
            return chat.SendMessage(f.Req(s, new SendMessageRequest { CallId = call, Message = new IMMessage { Content = text } }));
        }

        string Established(InitiateSessionResponse from, InitiateSessionResponse to, string text)
        {
            // Runs the whole two-party handshake: the invite carries the first message, the callee
            // claims and accepts the call, and the caller waits until the call shows as accepted.
            Ok(chat.InitiateImSession(f.Req(from, new InitiateImSessionRequest { Uris = new List<string> { to.SipURI }, Message = new IMMessage { Content = text } })));
            var call = Incoming(to);
            Ok(chat.AcceptImSession(f.Req(to, new AcceptImSessionRequest { CallId = call })));
            f.Await(from, us => ChatFixture.Of(us, u => u.AcceptedCalls).FirstOrDefault(c => c == call));
            // The first message reaches the callee only after acceptance, under the same call id,
            // with the caller as sender.
            Assert.Equal(from.SipURI, Message(to, call, text).SipURI);
            // Both sides go on using this id, as the later tests send on it from either session.
            return call;
        }

        [Fact]
        public void SessionsSignInSignOutAndExpire()
        {
            var anne = f.SignIn("ajones", "out");
            Ok(anne);
            Assert.Equal("sip:anne.jones@contoso.local", anne.SipURI);
            Ok(chat.GetGroups(anne.Ticket.ID));
            // A second sign-in by the same user gets its own working ticket with the same SIP URI,
            // so each ticket is signed out separately.
            var again = f.SignIn("ajones", "out");
            Ok(again);
            Assert.Equal(anne.SipURI, again.SipURI);
            var unknown = chat.GetGroups("no-such-ticket");
            // An unknown ticket is FAILED with the reason "TicketId is invalid".
            Assert.Equal(RequestResult.FAILED + " TicketId is invalid", unknown.RequestOkay + " " + unknown.FailReason);
            chat.SignOut(anne.Ticket.ID);
            chat.SignOut(again.Ticket.ID);
            // A signed-out ticket fails like an unknown one.
            Assert.Equal(RequestResult.FAILED, chat.GetGroups(anne.Ticket.ID).RequestOkay);

            // A session idle for longer than AuthTimeoutInMinutes (read at sign-in) is signed out by the 10 s sweep.
            AppSettings.Set("AuthTimeoutInMinutes", "0");
            var idle = f.SignIn("ajones", "idle");
            // Restored at once so later sign-ins in shared tests get the normal timeout again.
            AppSettings.Set("AuthTimeoutInMinutes", "20");
            Ok(idle);
            // The extra second puts the session well past a zero timeout; up to 25 seconds of
            // polling covers more than two sweeps.
            Thread.Sleep(1000);
            Assert.Equal(RequestResult.FAILED, ChatFixture.Until(() => chat.GetGroups(idle.Ticket.ID), r => r.RequestOkay == RequestResult.FAILED, 25).RequestOkay);
        }

        [Fact]
        public void PresenceNoteAndCustomStateReachOthersAndSelf()
        {
            Ok(chat.PublishPresence(f.Req(f.John, new PublishPresenceRequest { Info = PublishInfo.NOTE_AND_AVAILABILITY, PresenceAvailability = PresenceStateAvailability.Busy, NoteValue = "In a meeting" })));
            // Queries John's presence as Anna sees it again on every call, so Until can poll until
            // the published state shows.
            Func<LIContact> annaSees = () => chat.QueryPresenceExplicit(f.Req(f.Anna, new QueryPresenceExplicitRequest { Uris = new List<string> { f.John.SipURI } })).SearchContactsResult.Single();
            var seen = ChatFixture.Until(annaSees, c => c.Presence == PresenceStateAvailability.Busy && c.NoteValue == "In a meeting");
            Assert.Equal(PresenceStateAvailability.Busy + " In a meeting", seen.Presence + " " + seen.NoteValue);
            // John's own view of his presence reflects the same publication.
            var self = ChatFixture.Until(() => chat.GetSelfPresence(f.John.Ticket.ID).Self, c => c.Presence == PresenceStateAvailability.Busy);
            Assert.Equal(PresenceStateAvailability.Busy + " In a meeting", self.Presence + " " + self.NoteValue);

            Ok(chat.PublishCustomPresence(f.Req(f.John, new PublishCustomPresenceRequest { PresenceAvailability = PresenceStateAvailability.Away, CustomPresenceText = "Out to lunch" })));
            // Custom presence text with Away shows to others as Away; the text is not checked.
            Assert.Equal(PresenceStateAvailability.Away, ChatFixture.Until(annaSees, c => c.Presence == PresenceStateAvailability.Away).Presence);
            Ok(chat.PublishPresence(f.Req(f.John, new PublishPresenceRequest { Info = PublishInfo.AVAILABILITY, PresenceAvailability = PresenceStateAvailability.Online })));
            // Published as Online and expected back as Available.
            Assert.Equal(PresenceStateAvailability.Available, ChatFixture.Until(annaSees, c => c.Presence == PresenceStateAvailability.Available).Presence);
        }

        /// <summary>
        /// Returns 0 when no group of John's has that name, so callers poll until the id is nonzero
        /// after adding and 0 after deleting.
        /// </summary>
        int Group(string name)
        {
            var group = chat.GetGroups(f.John.Ticket.ID).Groups.FirstOrDefault(g => g.Name == name);
            return group == null ? 0 : group.GroupID;
        }

        LIContact InGroup(int group, string uri)
        {
            // Null when the contact is not in that group.
            return chat.GetContactsInGroup(f.Req(f.John, new GetContactinGroupRequest { GroupId = group })).ContactsFromGroup.FirstOrDefault(c => c.Uri == uri);
        }

        /// <summary>The session's own endpoint on the Lync stand-in, as another client of that user would use it.</summary>
        static UserEndpoint Lync(InitiateSessionResponse s)
        {
            // Reads the private endpoints list of the LIPlatform singleton and takes the last one
            // owned by the session's SIP URI.
            return ((List<UserEndpoint>)typeof(LIPlatform).GetField("endpoints", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(LIPlatform.Instance)).Last(e => e.OwnerUri == s.SipURI);
        }

        [Fact]
        public void ContactsAndGroupsAreKeptPerUser()
        {
            var anna = f.Anna.SipURI;
            Ok(chat.AddContactGroup(f.Req(f.John, new AddContactGroupRequest { Group = new LIContactGroup { Name = "Friends" } })));
            // The new group's id is found by polling its name, since the add response is not used
            // for it.
            var friends = ChatFixture.Until(() => Group("Friends"), id => id != 0);
            Assert.NotEqual(0, friends);
            Ok(chat.UpdateContactGroup(f.Req(f.John, new UpdateContactGroupRequest { Group = new LIContactGroup { GroupID = friends, Name = "Pals" } })));
            // Renaming keeps the group's id.
            Assert.Equal(friends, ChatFixture.Until(() => Group("Pals"), id => id != 0));
            Ok(chat.AddContact(f.Req(f.John, new AddContactRequest { Contact = new LIContact { Uri = anna }, GroupId = friends })));
            Assert.NotNull(ChatFixture.Until(() => InGroup(friends, anna), c => c != null));

            Ok(chat.AddContactGroup(f.Req(f.John, new AddContactGroupRequest { Group = new LIContactGroup { Name = "Work" } })));
            var work = ChatFixture.Until(() => Group("Work"), id => id != 0);
            Ok(chat.SetContactToGroup(f.Req(f.John, new SetContactToGroupRequest { SipUri = anna, GroupIds = new[] { work } })));
            Assert.NotNull(ChatFixture.Until(() => InGroup(work, anna), c => c != null));
            // A phone contact added from another client (a tel: URI, no "@") is shown by its number.
            var phone = new Microsoft.Rtc.Collaboration.ContactsGroups.ContactAddOptions();
            phone.GroupIds.Add(work);
            // EndAddContact is called right after BeginAddContact, so the add has finished before
            // polling starts; the contact goes straight through the user's endpoint and not
            // through the chat service.
            Lync(f.John).ContactGroupServices.EndAddContact(Lync(f.John).ContactGroupServices.BeginAddContact("tel:+15550106", phone, null, null));
            // The ?. turns a timed-out null into a plain assertion failure rather than a
            // NullReferenceException.
            Assert.Equal("+15550106", ChatFixture.Until(() => InGroup(work, "tel:+15550106"), c => c != null)?.DisplayName);
            Ok(chat.DeleteContact(f.Req(f.John, new DeleteContactRequest { Uri = "tel:+15550106" })));
            Ok(chat.UpdateContact(f.Req(f.John, new UpdateContactRequest { Contact = new LIContact { Uri = anna, ContactGroups = new List<int> { friends } }, UpdateAction = UpdateContactType.REMOVE_GROUP })));
            // REMOVE_GROUP takes Anna out of the listed group only; she stays in Work, which the
            // tagging steps rely on.
            Assert.Null(ChatFixture.Until(() => InGroup(friends, anna), c => c == null));

            Ok(chat.TagContact(f.Req(f.John, new TaggingRequest { Contact = new LIContact { Uri = anna }, Tag = true })));
            Assert.True(ChatFixture.Until(() => InGroup(work, anna), c => c.IsTagged).IsTagged);
            Ok(chat.UntagContact(f.Req(f.John, new TaggingRequest { Contact = new LIContact { Uri = anna }, Tag = false })));
            Assert.False(ChatFixture.Until(() => InGroup(work, anna), c => !c.IsTagged).IsTagged);
            // Only success of the request is checked; the container is not read back.
            Ok(chat.UpdateContainer(f.Req(f.John, new UpdateContainerRequest { ContainerId = 200, Updates = new List<ContainerMemberUpdate> { new ContainerMemberUpdate { Type = ContainerMemberType.USERS, Operation = ContainerMemberOperation.ADD, Value = anna } } })));

            Ok(chat.DeleteContact(f.Req(f.John, new DeleteContactRequest { Uri = anna })));
            Assert.Null(ChatFixture.Until(() => InGroup(work, anna), c => c == null));
            // The group is deleted by id, and it was renamed to Pals, which is the name polled
            // for.
            Ok(chat.DeleteContactGroup(f.Req(f.John, new DeleteContactGroupRequest { Id = friends })));
            Assert.Equal(0, ChatFixture.Until(() => Group("Pals"), id => id == 0));
        }

        [Fact]
        public void ImSessionCarriesMessagesComposingAndEnds()
        {
            var call = Established(f.John, f.Anna, "Hello Anna");
            Ok(Send(f.Anna, call, "Hi John"));
            // The callee replies on the same call id and the caller sees Anna as sender.
            Assert.Equal(f.Anna.SipURI, Message(f.John, call, "Hi John").SipURI);
            Ok(chat.NotifyComposing(f.Req(f.John, new NotifyComposingRequest { CallId = call, State = NotifyComposingValue.Composing })));
            // John's Composing state reaches Anna as the composing state "Active" on that call.
            f.Await(f.Anna, us => ChatFixture.Of(us, u => u.RemoteComposingStates).FirstOrDefault(r => r.CallId == call && r.ComposingState == "Active"));
            Ok(chat.TerminateSession(f.Req(f.John, new TerminateSessionRequest { CallId = call })));
            f.Await(f.Anna, us => ChatFixture.Of(us, u => u.TerminatedCalls).FirstOrDefault(c => c == call));

            Ok(chat.InitiateImSession(f.Req(f.John, new InitiateImSessionRequest { Uris = new List<string> { f.Anna.SipURI }, Message = new IMMessage { Content = "Again?" } })));
            // The new invite has a new call id; Incoming skips the earlier one through Taken.
            var declined = Incoming(f.Anna);
            Ok(chat.DeclineIMInvite(f.Req(f.Anna, new DeclineIMRequest { CallId = declined })));
            // Sending on a declined call gives OkayFail, not FAILED, because the ticket itself is
            // still valid.
            Assert.Equal(RequestResult.OkayFail, Send(f.Anna, declined, "too late").RequestOkay);
        }

        [Fact]
        public void InviteRingsEverySessionOfTheCalleeAndTheFirstToAcceptTakesIt()
        {
            // A second session of the user behind f.Anna, so the invite should ring on two
            // sessions.
            var phone = f.SignIn("asmith", "second device");
            Ok(phone);
            Ok(chat.InitiateImSession(f.Req(f.John, new InitiateImSessionRequest { Uris = new List<string> { f.Anna.SipURI }, Message = new IMMessage { Content = "Which one?" } })));
            // Incoming claims the call from the second session and adds it to Taken, so the first
            // session is then awaited directly on the same id.
            var call = Incoming(phone);
            f.Await(f.Anna, us => ChatFixture.Of(us, u => u.IncomingCalls).Select(k => k.Key).FirstOrDefault(k => k == call));
            Ok(chat.AcceptImSession(f.Req(phone, new AcceptImSessionRequest { CallId = call })));
            // After accepting, the accepting session receives the message sent with the invite.
            Message(phone, call, "Which one?");
            Ok(Send(f.John, call, "This one"));
            Message(phone, call, "This one");
            // The offer has ended on the first session: accepting it there reports the call terminated.
            chat.AcceptImSession(f.Req(f.Anna, new AcceptImSessionRequest { CallId = call }));
            // Only the termination notice is checked; the response to the late accept is not.
            f.Await(f.Anna, us => ChatFixture.Of(us, u => u.TerminatedCalls).FirstOrDefault(c => c == call));
            Ok(chat.TerminateSession(f.Req(f.John, new TerminateSessionRequest { CallId = call })));
            // Signs out the extra session so it does not stay signed in while later tests share
            // the fixture.
            chat.SignOut(phone.Ticket.ID);
        }

        [Fact]
        public void ConferenceInvitesPromotesLocksAndEjects()
        {
            var anne = f.SignIn("ajones", "conf");
            Ok(anne);
            var call = Established(f.John, f.Anna, "Conference soon");
            // Adds a third participant to a call that is already established between two users.
            Ok(chat.InviteParticipants(f.Req(f.John, new InviteParticipantsRequest { CallId = call, Uris = new List<string> { anne.SipURI } })));
            var invite = f.Await(anne, us => ChatFixture.Of(us, u => u.IncomingConferenceCalls).Select(k => k.Key).FirstOrDefault());
            Ok(chat.AcceptIncomingConferenceImCall(f.Req(anne, new AcceptImConferenceSessionRequest { CallId = invite })));
            // Key is the call id, or null for the default pair when nothing matches yet, which
            // keeps Await polling.
            f.Await(f.John, us => ChatFixture.Of(us, u => u.CallParticipantsList).FirstOrDefault(kv => kv.Key == call && kv.Value.Any(c => c.Uri == anne.SipURI)).Key);

            Ok(Send(f.John, call, "Welcome, Anne"));
            Message(f.Anna, call, "Welcome, Anne");
            // Anne sees the message under the id of the conference invite she accepted, sent by
            // John.
            Assert.Equal(f.John.SipURI, Message(anne, invite, "Welcome, Anne").SipURI);

            // Takes only the newest role board for the call and returns it when the test accepts
            // it. An older board that matched does not count, so each step waits for the state its
            // own request caused.
            Func<Func<RoleBoard, bool>, RoleBoard> board = test => f.Await(f.John, us =>
            {
                var last = ChatFixture.Of(us, u => u.RoleBoards).LastOrDefault(b => b.CallId == call);
                return last != null && test(last) ? last : null;
            });
            Ok(chat.PromoteParticipant(f.Req(f.John, new PromoteParticipantRequest { CallId = call, Uri = anne.SipURI })));
            // After promotion Anne is a leader and John still is.
            Assert.True(board(b => b.IsConference && b.Leaders.Contains(anne.SipURI)).Leaders.Contains(f.John.SipURI));
            Ok(chat.LockConference(f.Req(f.John, new LockConferenceRequest { CallId = call })));
            board(b => b.IsLocked);
            Ok(chat.UnLockConference(f.Req(f.John, new UnLockConferenceRequest { CallId = call })));
            board(b => !b.IsLocked);

            Ok(chat.EjectParticipant(f.Req(f.John, new EjectParticipantRequest { CallId = call, Uri = anne.SipURI })));
            // Ejection ends Anne's leg, which she sees under her invite id.
            f.Await(anne, us => ChatFixture.Of(us, u => u.TerminatedCalls).FirstOrDefault(c => c == invite));
            Ok(chat.TerminateSession(f.Req(f.John, new TerminateSessionRequest { CallId = call })));

            // A session started with two invitees is a conference; its first message reaches each of them once.
            Ok(chat.InitiateImSession(f.Req(f.John, new InitiateImSessionRequest { Uris = new List<string> { f.Anna.SipURI, anne.SipURI }, Message = new IMMessage { Content = "Both of you" } })));
            Func<InitiateSessionResponse, string> accept = s =>
            {
                // Skips the earlier conference's id, which is still in the session's kept updates.
                var id = f.Await(s, us => ChatFixture.Of(us, u => u.IncomingConferenceCalls).Select(k => k.Key).FirstOrDefault(k => k != call));
                Ok(chat.AcceptIncomingConferenceImCall(f.Req(s, new AcceptImConferenceSessionRequest { CallId = id })));
                return id;
            };
            var both = accept(f.Anna);
            // Both invitees receive the same conference call id.
            Assert.Equal(both, accept(anne));
            Message(anne, both, "Both of you");
            Message(f.Anna, both, "Both of you");
            // The pause lets any duplicate copy arrive before counting.
            Thread.Sleep(1000);
            // The count is boxed because Await needs a reference type; a boxed zero is still
            // non-null, so Await returns at once and the exact count is asserted.
            Assert.Equal(1, (int)f.Await(f.Anna, us => (object)ChatFixture.Of(us, u => u.Messages).Count(m => m.Call == both && m.Content == "Both of you")));
            Ok(chat.TerminateSession(f.Req(f.John, new TerminateSessionRequest { CallId = both })));
            chat.SignOut(anne.Ticket.ID);
        }

        /// <summary>
        /// Applies a forwarding setting through the given mode method, then polls the read-back
        /// until CFType and Current, joined by "/", equal expected. It also checks that IsWorkHours
        /// comes back as sent.
        /// </summary>
        void Forward(Func<CallForwardingSettingsRequest, LyncResponse> mode, CallForwardingSettings setting, string expected)
        {
            Ok(mode(f.Req(f.John, new CallForwardingSettingsRequest { CallForwardingSetting = setting })));
            var now = ChatFixture.Until(() => chat.GetCallFowardingSettings(f.John.Ticket.ID).CurrentCallForwardingSettings, s => s.CFType + "/" + s.Current == expected);
            Assert.Equal(expected, now.CFType + "/" + now.Current);
            Assert.Equal(setting.IsWorkHours, now.IsWorkHours);
        }

        [Fact]
        public void CallForwardingModesAreReadBack()
        {
            var team = new List<string> { f.Anna.SipURI };
            Forward(chat.CFForwardToVoiceMail, new CallForwardingSettings(), "Forward/VoiceMail");
            Forward(chat.CFDisable, new CallForwardingSettings(), "Disable/");
            Forward(chat.CFForwardToNumberOrContact, new CallForwardingSettings { Current = "+15550100" }, "Forward/+15550100");
            Forward(chat.CFSimRingNumber, new CallForwardingSettings { Current = "+15550101", IsWorkHours = true }, "Simultaneously/+15550101");
            // Team and delegate modes read back a fixed label as Current instead of the URIs.
            Forward(chat.CFSimRingTeam, new CallForwardingSettings { Team = team }, "Simultaneously/My Team-Call Group");
            // The team list itself is kept and read back unchanged.
            Assert.Equal(team, chat.GetCallFowardingSettings(f.John.Ticket.ID).CurrentCallForwardingSettings.Team);
            Forward(chat.CFForwardToDelegate, new CallForwardingSettings { Delegates = team }, "Forward/My Delegates");
            Forward(chat.CFSimRingDelegates, new CallForwardingSettings { Delegates = team }, "Simultaneously/My Delegates");
            // Ends disabled, so later tests using forwarding start from that mode.
            Forward(chat.CFDisable, new CallForwardingSettings { IsWorkHours = true }, "Disable/");
        }

        [Fact]
        public void ContactCardsComeFromTheDirectory()
        {
            var john = chat.QueryPresenceExplicit(f.Req(f.Anna, new QueryPresenceExplicitRequest { Uris = new List<string> { f.John.SipURI } })).SearchContactsResult.Single();
            // Display name and e-mail address come from the directory entry for John's account.
            Assert.Equal("John Doe john.doe@contoso.local", john.DisplayName + " " + john.EmailAddress);
            // Forwarding to a SIP URI reads back as that contact's display name, not the URI.
            Forward(chat.CFForwardToNumberOrContact, new CallForwardingSettings { Current = "sip:anne.jones@contoso.local" }, "Forward/Anne Jones");
            Forward(chat.CFDisable, new CallForwardingSettings(), "Disable/");
        }

        [Fact]
        public void ClickToCallRingsTheCallbackNumberAndTransfers()
        {
            Ok(chat.EstablishClickToCall(f.Req(f.John, new EstablishClickToCallRequest { CallBackPhoneNumber = "+1 555 0103", DestinationUri = "+1 555 0102" })));
            // Reads the private platform field of the LIPlatform singleton to reach its call
            // records.
            var platform = (CollaborationPlatform)typeof(LIPlatform).GetField("platform", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(LIPlatform.Instance);
            // The record lists the caller's SIP URI, then the callback and destination numbers
            // with spaces removed and tel: added.
            Assert.Contains("sip:john.doe@contoso.local: tel:+15550103 -> tel:+15550102",
                ChatFixture.Until(() => platform.CallRecords.ToList(), r => r.Count > 0));
            // A caller using the standard pattern ends the operation in its callback when it completed asynchronously.
            var click = new LIAVClickToCall(Lync(f.John));
            var ended = new ManualResetEvent(false);
            // End runs in the callback only when the operation completed asynchronously, and after
            // Begin returns only when it completed synchronously, so it runs once in either case.
            var started = click.BeginEstablishClickToCall("tel:+15550104", "tel:+15550105", r => { if (!r.CompletedSynchronously) { click.EndEstablishClickToCall(r); ended.Set(); } }, null);
            if (started.CompletedSynchronously) { click.EndEstablishClickToCall(started); ended.Set(); }
            Assert.True(ended.WaitOne(15000));
        }

        [Fact]
        public void StartFailsWhenThePortIsTaken()
        {
            // The fixture's chat host holds 9204: a second start cannot listen there and must fail.
            var second = new DRANOTRA.Kernel.Chat.LPChatService.ChatService();
            var start = second.GetType().GetMethod("OnStart", BindingFlags.NonPublic | BindingFlags.Instance);
            // The exception from OnStart arrives wrapped by reflection, so
            // TargetInvocationException is what is asserted.
            Assert.Throws<TargetInvocationException>(() => start.Invoke(second, new object[] { null }));
        }

        [Fact]
        public void ValidateRejectsUnknownExpiredAndUninitiatedTickets()
        {
            // Last request five minutes ago with a 60-second timeout, so the session is already
            // past its timeout when it is validated.
            var session = LoginSession.Create("jdoe", "x", "Phone7", 60, DateTime.Now.AddMinutes(-5));
            // "gone" is a known ticket with no session, kept apart from a ticket that is not in
            // the dictionary at all.
            var sessions = new Dictionary<string, LoginSession> { { session.TicketId, session }, { "gone", null } };
            LoginSession found;
            var response = new LyncResponse();
            response.Validate("unknown", sessions, out found);
            Assert.Equal(RequestResult.FAILED + " TicketId is invalid", response.RequestOkay + " " + response.FailReason);
            response = new LyncResponse();
            response.Validate("gone", sessions, out found);
            // A known ticket with no session gives EXPIRED, not FAILED.
            Assert.Equal(RequestResult.EXPIRED, response.RequestOkay);
            response = new LyncResponse();
            response.Validate(session.TicketId, sessions, out found);
            Assert.Null(found);
            Assert.Equal(RequestResult.FAILED, response.RequestOkay);
            // A session that exists but was never initiated is not returned, and the reason is
            // about initiation, even though the session was past its timeout.
            Assert.StartsWith("Session has not been initiated", response.FailReason);
            // Validation refreshed the idle clock, which IsExpired measures strictly past the timeout.
            Assert.False(session.IsExpired(session.LastRequestTime.AddSeconds(60)));
            Assert.True(session.IsExpired(session.LastRequestTime.AddSeconds(61)));
            // The refreshed time is near the current time, not five minutes back.
            Assert.True(DateTime.Now - session.LastRequestTime < TimeSpan.FromMinutes(1));
        }

        [Theory]
        [InlineData(PresenceStateAvailability.Available, PresenceStateAvailability.Available)]
        [InlineData(PresenceStateAvailability.Away, PresenceStateAvailability.Away)]
        [InlineData(PresenceStateAvailability.BeRightBack, PresenceStateAvailability.BeRightBack)]
        [InlineData(PresenceStateAvailability.Busy, PresenceStateAvailability.Busy)]
        [InlineData(PresenceStateAvailability.DoNotDisturb, PresenceStateAvailability.DoNotDisturb)]
        [InlineData(PresenceStateAvailability.Offline, PresenceStateAvailability.Offline)]
        [InlineData(PresenceStateAvailability.OutOfOffice, PresenceStateAvailability.OutOfOffice)]
        [InlineData(PresenceStateAvailability.NoChange, PresenceStateAvailability.Available)]
        public void AvailabilityMapsToPresenceStateAndBack(PresenceStateAvailability requested, PresenceStateAvailability seen)
        {
            // 013's mapping for publishing (unmapped values publish available) and 015's for signing
            // in (unmapped values sign in offline) agree on every defined availability.
            Assert.Equal(seen, requested.GetStateFromRequest().GetAvailabilityFromState());
            // NoChange is the only row where the two mappings differ: it publishes as Available
            // but signs in as Offline.
            var signIn = requested == PresenceStateAvailability.NoChange ? PresenceStateAvailability.Offline : seen;
            Assert.Equal(signIn, requested.GetPresenceStateFromAvailability().GetAvailabilityFromState());
            // Compared as numbers, so only the underlying values of the two results need to agree.
            Assert.Equal((int)signIn, (int)requested.GetPresenceFromAvailability());
        }
    }
}
