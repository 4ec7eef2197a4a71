/*
 * Wraps one instant messaging call and its conversation. It forwards incoming messages, composing
 * state and call termination to its own events, and tracks the remote participants with their
 * display names and presence. It also drives conference escalation and conference control. A
 * subtype must set `call`, `conversation` and `endpoint` first. `SubscribeToIncomingMessages` then
 * wires the call's events and creates the presence view, which the participant, presence and
 * termination handlers all use afterwards. Each public Begin/End pair is backed by a nested
 * `AsyncResultNoResult` subclass. Its `Process` starts the matching asynchronous operation and
 * completes the result through `SetAsCompleted`, passing null on success or the caught exception
 * on failure.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using log4net;
using DRANOTRA.Kernel.Chat.Impl.Utilities;
using DRANOTRA.Kernel.Common.Log;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.Presence;
using Microsoft.Rtc.Signaling;
using DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts;
using DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts.Requests;

namespace DRANOTRA.Kernel.Chat.Impl
{
	/// <summary>
	/// Contains wrappers for Instant Messging and Conferencing functionality
	/// </summary>
	public abstract class LIInstantMessage
	{
		/// <summary>
		/// This class never assigns these three fields, so a subtype must set them. Send,
		/// terminate, subscribe and composing go through `call`. Invite, eject, promote, lock and
		/// unlock go through `conversation`.
		/// </summary>
		protected LocalEndpoint endpoint;
		protected Conversation conversation;
		protected InstantMessagingCall call;
		/// <summary>
		/// Created in `SubscribeToIncomingMessages`. Until then, the attendance handler and
		/// `call_StateChanged` would find it null.
		/// </summary>
		RemotePresenceView view;
		static readonly ILog log = LogManagerWrapper.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		/// <summary>
		/// The handlers lock on this list because attendance and presence events can arrive on
		/// other threads. `SubscribeToIncomingMessages` replaces the instance.
		/// </summary>
		protected List<LIContact> convParticipants = new List<LIContact>();
		/// <summary>
		/// Set only inside the presence view's terminate callback. Once it is set, later removals
		/// skip unsubscribing from a view that has already ended.
		/// </summary>
		bool viewTerminated = false;
		/// <summary>
		/// Raised by the attendance handler when someone joins, or when someone leaves but others
		/// remain. Only callers clear it, through the property setter.
		/// </summary>
		bool participantNumberChanged = false;
		bool isConference = false;
		/// <summary>
		/// Starts true so that the first reader sees a pending change. `GetRoleBoard` clears it,
		/// and role, lock and attendance events set it again.
		/// </summary>
		bool isRoleChange = true;
		/// <summary>
		/// Last lock state seen from the conference session, so that only a real change raises
		/// `isRoleChange`.
		/// </summary>
		bool isLocked = false;
		protected LIInstantMessage() { }
		public event IncomingInstantMessageHandler IncomingInstantMessage;
		public event InstantMessageCallTerminatedHandler InstantMessageCallTerminated;
		public event RemoteComposingStateHandler RemoteComposingStateChanged;

		public string CallId
		{
			get
			{
				if (call != null)
					return call.Conversation.Id;
				return null;
			}
		}

		/// <summary>
		/// The call's state is cast straight to `InstantMessageState`, so the two enums must share
		/// numeric values. With no call, the state reads as Terminated.
		/// </summary>
		public InstantMessageState IMState
		{
			get
			{
				if (call != null)
					return (InstantMessageState)call.State;
				return InstantMessageState.Terminated;
			}
		}

		public List<LIContact> Participants { get { return convParticipants; } }

		public bool ParticipantNumberChanged
		{
			// Also reads true whenever exactly one participant is listed, whatever the flag holds.
			// For example, one remote participant with the flag false still yields true.
			get { return participantNumberChanged || convParticipants.Count() == 1; }
			set { participantNumberChanged = value; }
		}

		public bool IsRoleChange { get { return isRoleChange; } }

		public bool IsConference
		{
			get { return isConference; }
			set { this.isConference = value; }
		}

		#region Public Function
		public IAsyncResult BeginSendMessage(IMMessage message, System.AsyncCallback callback, object state)
		{
			// Only the message's `Content` is sent, through the string overload.
			return BeginSendMessage(message.Content, callback, state);
		}

		/// <summary>
		/// Send a message to the chat.
		/// </summary>
		public IAsyncResult BeginSendMessage(string messageBody, System.AsyncCallback callback, object state)
		{
			// Needs `call` to be set. Whether the flow is active is checked inside `Process`, not
			// here.
			SendMessageAsyncResult result = new SendMessageAsyncResult(call.Flow,
				messageBody, callback, state);
			result.Process();
			return result;
		}

		public void EndSendMessage(IAsyncResult result)
		{
			(result as SendMessageAsyncResult).EndInvoke();
		}

		/// <summary>
		/// Subscribes to message, composing and conference events of the call,
		/// then starts receiving presence notifications for the conversation.
		/// </summary>
		public void SubscribeToIncomingMessages()
		{
			// The three conversation handlers below feed the escalation chain, the participant
			// list and the role-change flag.
			call.Flow.RemoteComposingStateChanged += new EventHandler<ComposingStateChangedEventArgs>(Flow_RemoteComposingStateChanged);
			call.Flow.MessageReceived += new EventHandler<InstantMessageReceivedEventArgs>(Flow_MessageReceived);
			call.Conversation.EscalateToConferenceRequested += new EventHandler<EscalateToConferenceRequestedEventArgs>(Conversation_EscalateToConferenceRequested);
			call.Conversation.RemoteParticipantAttendanceChanged += new EventHandler<ParticipantAttendanceChangedEventArgs>(Conversation_RemoteParticipantAttendanceChanged);
			call.Conversation.ParticipantPropertiesChanged += new EventHandler<ParticipantPropertiesChangedEventArgs>(Conversation_ParticipantPropertiesChanged);
			RemotePresenceViewSettings settings = new RemotePresenceViewSettings();
			settings.SubscriptionMode = RemotePresenceViewSubscriptionMode.Persistent;

			// The view must exist before `GetParticipantInfo` runs on the next lines, because that
			// method subscribes the current participants through it.
			view = new RemotePresenceView(endpoint, settings);
			// The conversation id becomes the view's context, which the log lines use to tell
			// views apart.
			view.ApplicationContext = call.Conversation.Id;
			view.PresenceNotificationReceived += new EventHandler<RemotePresentitiesNotificationEventArgs>(view_PresenceNotificationReceived);
			convParticipants = GetParticipantInfo(call.Conversation.RemoteParticipants);
			log.DebugFormat("Presence view {0} created with {1} participants", view.ApplicationContext, convParticipants.Count());
			// Lock and unlock changes on the conference session update `isLocked` and
			// `isRoleChange`.
			call.Conversation.ConferenceSession.PropertiesChanged += new EventHandler<PropertiesChangedEventArgs<ConferenceSessionProperties>>(ConferenceSession_PropertiesChanged);
		}

		private void ConferenceSession_PropertiesChanged(object sender, PropertiesChangedEventArgs<ConferenceSessionProperties> e)
		{
			ConferenceSessionProperties prop = e.Properties;
			// Acts only when the locked state flips. For example, isLocked false with AccessLevel
			// Locked sets isRoleChange and isLocked to true. A second Locked notification then
			// changes nothing.
			if (isLocked != (prop.AccessLevel == ConferenceAccessLevel.Locked))
			{
				isRoleChange = true;
				isLocked = prop.AccessLevel == ConferenceAccessLevel.Locked;
			}
		}

		private void Conversation_ParticipantPropertiesChanged(object sender, ParticipantPropertiesChangedEventArgs e)
		{
			// Any changed property named Role, compared ignoring case, marks the role board stale.
			foreach (var Name in e.ChangedPropertyNames)
			{
				if (Name.Equals("Role", StringComparison.InvariantCultureIgnoreCase))
					isRoleChange = true;
			}
		}

		/// <summary>
		/// Builds a snapshot that sorts the local participant and each remote participant into
		/// leaders or attendees, and reports the lock state only for a conference. Building it
		/// clears `isRoleChange`. With no call, the board only reports that there is no conference.
		/// </summary>
		public RoleBoard GetRoleBoard()
		{
			if (call != null)
			{
				RoleBoard board = new RoleBoard();
				board.IsConference = isConference;
				if (isConference)
					board.IsLocked = call.Conversation.ConferenceSession.AccessLevel == ConferenceAccessLevel.Locked;
				else
					board.IsLocked = false;
				board.CallId = call.Conversation.Id;
				board.Leaders = new List<string>();
				board.Attendees = new List<string>();
				// A participant with role None counts as a leader. In a plain two-party chat,
				// where roles are None, both sides are therefore listed as leaders.
				if (call.Conversation.LocalParticipant.Role == ConferencingRole.Leader || call.Conversation.LocalParticipant.Role == ConferencingRole.None)
					board.Leaders.Add(call.Conversation.LocalParticipant.Uri);
				else
					board.Attendees.Add(call.Conversation.LocalParticipant.Uri);
				foreach (var item in call.Conversation.RemoteParticipants)
				{
					if (item.Role == ConferencingRole.Leader || item.Role == ConferencingRole.None)
						board.Leaders.Add(item.Uri);
					else
						board.Attendees.Add(item.Uri);
				}
				// Cleared only after the board is fully built, so callers polling `IsRoleChange`
				// see true until a fresh board exists.
				isRoleChange = false;
				return board;
			}
			return new RoleBoard() { IsConference = false };
		}

		/// <summary>
		/// The first step of a three-step chain: join the conference session, then escalate the
		/// conversation in `JoinCompleted`, then end the escalation in
		/// `EscalateToConferenceCompleted`. Each step logs its failure and stops the chain.
		/// </summary>
		private void Conversation_EscalateToConferenceRequested(object sender, EscalateToConferenceRequestedEventArgs e)
		{
			Conversation conv = sender as Conversation;
			try
			{
				// A request that arrives while the conversation is not Active is ignored.
				if (conv.State == ConversationState.Active)
					conv.ConferenceSession.BeginJoin(null, new AsyncCallback(JoinCompleted), conv);
			}
			catch (Exception ex)
			{
				log.Error(string.Format("Failed to escalate to conf {0}", conv.Id), ex);
			}
		}

		private void JoinCompleted(IAsyncResult result)
		{
			try
			{
				Conversation conv = result.AsyncState as Conversation;
				conv.ConferenceSession.EndJoin(result);
				// Set once the join succeeds, before escalation starts, so it stays true even if
				// escalation then fails.
				isConference = true;
				conv.BeginEscalateToConference(new AsyncCallback(EscalateToConferenceCompleted), conv);
			}
			catch (Exception ex)
			{
				log.Error("Failed to Join", ex);
			}
		}

		private void EscalateToConferenceCompleted(IAsyncResult result)
		{
			try
			{
				Conversation conv = result.AsyncState as Conversation;
				conv.EndEscalateToConference(result);
			}
			catch (Exception ex)
			{
				log.Error("Failed to escalate to conference", ex);
			}
		}

		/// <summary>
		/// Keeps `convParticipants` and the presence subscriptions in step with who is attending.
		/// It terminates the call once nobody remains, and it swallows every exception so the event
		/// source never sees one.
		/// </summary>
		private void Conversation_RemoteParticipantAttendanceChanged(object sender, ParticipantAttendanceChangedEventArgs e)
		{
			lock (convParticipants)
			{
				try
				{
					if (e.Added.Count > 0)
					{
						isRoleChange = true;
						// New contacts show their URI as display name until a presence
						// notification supplies a real one.
						var added = e.Added.Select(con => new LIContact() { Uri = con.Uri, DisplayName = con.Uri });
						convParticipants.AddRange(added);
						view.StartSubscribingToPresentities(added.Select(con => new RemotePresentitySubscriptionTarget(con.Uri)));
					}
					if (e.Removed.Count > 0)
					{
						isRoleChange = true;
						foreach (var participant in e.Removed)
							convParticipants.RemoveAll(con => con.Uri == participant.Uri);
						var removed = e.Removed.Select(con => new LIContact() { Uri = con.Uri });
						if (!viewTerminated)
							view.StartUnsubscribingToPresentities(removed.Select(con => con.Uri));
						// When the last remote participant leaves, the call is terminated
						// asynchronously. The result is ended in the callback, and any exception
						// raised while starting the termination is ignored.
						if (convParticipants.Count() == 0)
						{
							//没有人聊天了，中断会话
							try
							{
								AsyncCallback callback = (result) =>
								{
									EndTerminate(result);
								};
								BeginTerminate(callback, null);
							}
							catch { }
						}
					}
					// For example, two leaving out of three sets the flag, while the last one
					// leaving does not, because termination follows instead.
					if (e.Added.Count > 0 || (e.Removed.Count > 0 && convParticipants.Count() != 0))
					{
						//发送复制信息
						participantNumberChanged = true;
					}
					// Two or more remote participants turn the chat into a conference. Nothing
					// here sets it back to false.
					if (convParticipants.Count > 1)
						isConference = true;
				}
				catch { }
			}
		}

		/// <summary>
		/// Builds contacts that carry only a URI, with no display name yet, and subscribes the view
		/// to every participant's presence. `view` must therefore be set first. Duplicates are
		/// removed with `Distinct` before the list is returned.
		/// </summary>
		private List<LIContact> GetParticipantInfo(System.Collections.ObjectModel.Collection<Microsoft.Rtc.Collaboration.ConversationParticipant> collection)
		{
			List<LIContact> list = new List<LIContact>();
			list.AddRange(collection.Select(con => new LIContact() { Uri = con.Uri }));
			//view的主帖与会话中的用户不同，view的主站必须填写包括sip:+@域名的全部地址
			view.StartSubscribingToPresentities(collection.Select(con => new RemotePresentitySubscriptionTarget(con.Uri)));
			//删除相同的列表内容
			return list.Distinct().ToList();
		}

		/// <summary>
		/// Each notification is handled under the list lock and only for a listed participant,
		/// matched by URI ignoring case. Notifications for URIs no longer in the list are dropped.
		/// </summary>
		private void view_PresenceNotificationReceived(object sender, RemotePresentitiesNotificationEventArgs e)
		{
			foreach (var n in e.Notifications)
			{
				lock (convParticipants)
				{
					// `Any` guards the `First` calls below, so they always find the contact.
					if (convParticipants.Where(usr => usr.Uri.Equals(n.PresentityUri, StringComparison.OrdinalIgnoreCase)).Any())
					{
						//set display name.
						if (n.ContactCard != null)
							if (!string.IsNullOrEmpty(n.ContactCard.DisplayName))
								convParticipants.Where(usr => usr.Uri.Equals(n.PresentityUri, StringComparison.OrdinalIgnoreCase)).First().DisplayName = n.ContactCard.DisplayName;
						// A contact card without a display name leaves any earlier name in place.
						// If there is still none, the URI is used.
						if (string.IsNullOrEmpty(convParticipants.Where(usr => usr.Uri.Equals(n.PresentityUri, StringComparison.OrdinalIgnoreCase)).First().DisplayName))
							convParticipants.Where(usr => usr.Uri.Equals(n.PresentityUri, StringComparison.OrdinalIgnoreCase)).First().DisplayName = n.PresentityUri;
						//set presence
						if (n.AggregatedPresenceState != null)
							convParticipants.Where(usr => usr.Uri.Equals(n.PresentityUri, StringComparison.OrdinalIgnoreCase)).First().Presence = n.AggregatedPresenceState.GetAvailabilityFromState();
					}
				}
			}
		}

		/// <summary>
		/// Raised only when something is subscribed. The sender is looked up by exact URI in
		/// `convParticipants`, and `First` throws if that participant is not listed.
		/// </summary>
		private void Flow_RemoteComposingStateChanged(object sender, ComposingStateChangedEventArgs e)
		{
			if (RemoteComposingStateChanged != null)
			{
				RemoteComposingStateEventArgs args = new RemoteComposingStateEventArgs()
				{
					CallId = call.Conversation.Id,
					RemoteParticipant = convParticipants.Where(con => con.Uri == e.Participant.Uri).First().DisplayName,
					ComposingState = e.ComposingState.ToString()
				};
				RemoteComposingStateChanged(this, args);
			}
		}

		/// <summary>
		/// Separate from `SubscribeToIncomingMessages`, so callers choose whether to hear about
		/// termination.
		/// </summary>
		public void SubscribeToCallTerminated()
		{
			call.StateChanged += new EventHandler<CallStateChangedEventArgs>(call_StateChanged);
		}

		public IAsyncResult BeginTerminate(System.AsyncCallback callback, object state)
		{
			// `isConference` is read now, so the choice between ending the call and ending the
			// whole conversation is fixed when termination starts.
			TerminateAsyncResult result = new TerminateAsyncResult(call, isConference,
				callback, state);
			result.Process();
			return result;
		}

		public void EndTerminate(IAsyncResult result)
		{
			(result as TerminateAsyncResult).EndInvoke();
		}

		public void SetComposingState(NotifyComposingValue notifyComposingValue)
		{
			// Any value other than Composing sets the local state to Idle.
			if (notifyComposingValue == NotifyComposingValue.Composing)
				call.Flow.LocalComposingState = ComposingState.Active;
			else
				call.Flow.LocalComposingState = ComposingState.Idle;
		}

		public IAsyncResult BeginInviteParticipants(List<string> uris, System.AsyncCallback callback, object state)
		{
			// Uses the `conversation` field, not `call.Conversation`.
			InviteParticipantsAsyncResult result = new InviteParticipantsAsyncResult(conversation,
				uris, callback, state);
			result.Process();
			return result;
		}

		public void EndInviteParticipants(IAsyncResult result)
		{
			(result as InviteParticipantsAsyncResult).EndInvoke();
		}

		public IAsyncResult BeginEjectParticipant(string uri, System.AsyncCallback callback, object state)
		{
			EjectParticipantAsyncResult result = new EjectParticipantAsyncResult(conversation,
				uri, callback, state);
			result.Process();
			return result;
		}

		public void EndEjectParticipant(IAsyncResult result)
		{
			(result as EjectParticipantAsyncResult).EndInvoke();
		}

		public IAsyncResult BeginPromoteParticipant(string uri, System.AsyncCallback callback, object state)
		{
			PromoteParticipantAsyncResult result = new PromoteParticipantAsyncResult(conversation, uri,
				callback, state);
			result.Process();
			return result;
		}

		public void EndPromoteParticipant(IAsyncResult result)
		{
			(result as PromoteParticipantAsyncResult).EndInvoke();
		}

		public IAsyncResult BeginLockConference(System.AsyncCallback callback, object state)
		{
			LockConferenceAsyncResult result = new LockConferenceAsyncResult(conversation,
				callback, state);
			result.Process();
			// The flag is raised as soon as the request starts, before the lock has completed or
			// even succeeded. Unlock does the same.
			isRoleChange = true;
			return result;
		}

		public void EndLockConference(IAsyncResult result)
		{
			(result as LockConferenceAsyncResult).EndInvoke();
		}

		public IAsyncResult BeginUnLockConference(System.AsyncCallback callback, object state)
		{
			UnLockConferenceAsyncResult result = new UnLockConferenceAsyncResult(conversation,
				callback, state);
			result.Process();
			isRoleChange = true;
			return result;
		}

		public void EndUnLockConference(IAsyncResult result)
		{
			(result as UnLockConferenceAsyncResult).EndInvoke();
		}
		/// <summary>
		/// The event args and notifications are built only when a handler is subscribed; otherwise
		/// nothing is done and no delivery notification is sent.
		/// </summary>
		private void Flow_MessageReceived(object sender, InstantMessageReceivedEventArgs e)
		{
			if (IncomingInstantMessage != null)
			{
				try
				{
					// `First` throws if the sender is not in `convParticipants`. That exception,
					// or one from a handler, lands in the catch block, which sends a failure
					// notification instead of a success one.
					IncomingInstantMessageEventArgs args = new IncomingInstantMessageEventArgs()
					{
						DisplayName = convParticipants.Where(con => con.Uri == e.Sender.Uri).First().DisplayName,
						SipUri = e.Sender.Uri,
						MessageBody = e.HasTextBody ? e.TextBody : e.MessageData.GetMessageBodyString(),
						CallId = call.Conversation.Id
					};
					IncomingInstantMessage(this, args);

					//不管接受消息与否，发送成功消息提示
					if (e.MessageId != null)
					{
						// The flow goes in as async state, so the callback can end the
						// notification without reaching back through `call`.
						call.Flow.BeginSendSuccessDeliveryNotification(
							e.MessageId, new AsyncCallback(SendSuccessDeliveryNotificationCompleted),
							call.Flow);
					}
				}
				catch (Exception ex)
				{
					log.Error(string.Format("Failed to received Message in {0}", call.CallId), ex);
					// The failure notification carries code 486 and is sent only when the message
					// has an id.
					if (e.MessageId != null)
						call.Flow.BeginSendFailureDeliveryNotification(
							e.MessageId, 486,
							new AsyncCallback(SendFailureDeliveryNotificationCompleted),
							call.Flow);
				}
			}
		}
		/// <summary>
		/// Only `RealTimeException` is caught here. Other exceptions from
		/// `EndSendSuccessDeliveryNotification` pass through to the caller.
		/// </summary>
		private void SendSuccessDeliveryNotificationCompleted(IAsyncResult result)
		{
			try
			{
				InstantMessagingFlow flow = result.AsyncState as InstantMessagingFlow;
				flow.EndSendSuccessDeliveryNotification(result);
			}
			catch (RealTimeException exc)
			{
				log.Error(string.Format("Failed to send success delivery notification in {0}", call.CallId), exc);
			}
		}
		private void SendFailureDeliveryNotificationCompleted(IAsyncResult result)
		{
			try
			{
				InstantMessagingFlow flow = result.AsyncState as InstantMessagingFlow;
				flow.EndSendFailureDeliveryNotification(result);
			}
			catch (RealTimeException exc)
			{
				log.Error(string.Format("Failed to send failure delivery notification in {0}", call.CallId), exc);
			}
		}

		/// <summary>
		/// The event is raised, and the presence view torn down, only on Terminated and only when a
		/// handler is attached to `InstantMessageCallTerminated`.
		/// </summary>
		private void call_StateChanged(object sender, CallStateChangedEventArgs e)
		{
			if (InstantMessageCallTerminated != null)
			{
				if (e.State == CallState.Terminated)
				{
					InstantMessageCallTerminatedEventArgs args = new InstantMessageCallTerminatedEventArgs();
					args.CallId = call.Conversation.Id;
					InstantMessageCallTerminated(this, args);
					// unsubscribe to all presence
					view.PresenceNotificationReceived -= view_PresenceNotificationReceived;
					// The context is copied before the asynchronous terminate, so the callback
					// logs it without reading `view` again.
					var ctx = view.ApplicationContext;
					try
					{
						view.BeginTerminate((result) =>
						{
							view.EndTerminate(result);
							log.DebugFormat("Presence View {0} terminated", ctx);
							// Set only after `EndTerminate` returns without throwing.
							this.viewTerminated = true;
						}, null);
					}
					catch (Exception ex)
					{
						log.Error(string.Format("Termination of remote presence view {0} failed.", view.ApplicationContext), ex);
					}
				}
			}
		}
		#endregion Public Function

		#region Async Result Wrappers


		/// <summary>
		/// Sends one message. If the flow is not Active, it completes at once with an error instead
		/// of sending.
		/// </summary>
		private class SendMessageAsyncResult : AsyncResultNoResult
		{
			private InstantMessagingFlow flow;
			private string msg;
			public SendMessageAsyncResult(InstantMessagingFlow flow, string message,
				AsyncCallback callback, object state)
				: base(callback, state)
			{
				this.flow = flow;
				this.msg = message;
			}

			public void Process()
			{
				try
				{
					// Checked here rather than in `BeginSendMessage`, so an inactive flow is
					// reported through the async result and not thrown to the caller.
					if (flow.State == MediaFlowState.Active)
					{
						flow.BeginSendInstantMessage(
							msg,
							(result) =>
							{
								try
								{
									flow.EndSendInstantMessage(result);
									base.SetAsCompleted(null, true);
								}
								catch (Exception ex)
								{
									base.SetAsCompleted(ex, true);
								}
							},
							null);
					}
					else
					{
						base.SetAsCompleted(
							new Exception("Media flow not active"), true);
					}
				}
				catch (Exception ex)
				{
					base.SetAsCompleted(ex, true);
				}

			}
		}

		/// <summary>
		/// Ends either the call alone or the whole conversation, depending on the conference flag
		/// captured when the result was created.
		/// </summary>
		private class TerminateAsyncResult : AsyncResultNoResult
		{
			private Call call;
			private bool isConference;
			public TerminateAsyncResult(Call call, bool isConf,
				AsyncCallback callback, object state)
				: base(callback, state)
			{
				this.call = call;
				this.isConference = isConf;
			}

			public void Process()
			{
				// A call that is already terminating or terminated completes at once with no
				// error, so repeated terminate requests are harmless.
				if (call.State == CallState.Terminating || call.State == CallState.Terminated)
				{
					base.SetAsCompleted(null, true);
				}
				else if (!isConference)
				{
					// In a plain chat only the IM call is ended.
					call.BeginTerminate(
						(result) =>
						{
							try
							{
								call.EndTerminate(result);
								base.SetAsCompleted(null, true);
							}
							catch (Exception ex)
							{
								log.Error(string.Format("Failed to terminate {0}",
									call.CallId), ex);
								base.SetAsCompleted(ex, true);
							}
						}, null);
				}
				else
				{
					// In a conference the whole conversation is terminated, not just the IM call.
					call.Conversation.BeginTerminate(
						(result) =>
						{
							try
							{
								call.Conversation.EndTerminate(result);
								base.SetAsCompleted(null, true);
							}
							catch (Exception ex)
							{
								log.Error(string.Format("Failed to terminate {0}",
									call.CallId), ex);
								base.SetAsCompleted(ex, true);
							}
						}, null);
				}
			}
		}

		/// <summary>
		/// Invites a list of URIs. An Active conversation is first joined to its conference
		/// session, reconfigured and escalated, and then the invitations go out. An Established
		/// conversation gets the invitations directly. Any other state fails.
		/// </summary>
		private class InviteParticipantsAsyncResult : AsyncResultNoResult
		{
			private Conversation conv;
			private List<string> uris;
			/// <summary>
			/// Counted down with `Interlocked.Decrement` because the invitation callbacks can run
			/// at the same time.
			/// </summary>
			private int pendingDeliveries;
			/// <summary>
			/// If several deliveries fail, the last failure recorded is the one reported.
			/// </summary>
			private Exception deliveryFailure;
			public InviteParticipantsAsyncResult(Conversation conversation,
				List<string> uris,
				AsyncCallback callback, object state)
				: base(callback, state)
			{
				this.conv = conversation;
				this.uris = uris;
			}

			public void Process()
			{
				try
				{
					if (conv.State == ConversationState.Active)
					{
						ConferenceJoinOptions confOptions = new ConferenceJoinOptions();
						confOptions.JoinMode = JoinMode.Default;
						// The join's async state is the list of URIs, but `JoinCompleted` reads
						// the fields instead.
						conv.ConferenceSession.BeginJoin(confOptions, new AsyncCallback(JoinCompleted), uris);
					}
					else if (conv.State == ConversationState.Established)
					{
						ConferenceInvitation invitation = new ConferenceInvitation(conv);
						// The last invitation to end completes this result in EndDeliver; an empty
						// list completes it at once.
						pendingDeliveries = uris.Count;
						if (uris.Count == 0)
							base.SetAsCompleted(null, true);
						foreach (var item in uris)
						{
							invitation.BeginDeliver(item,
								new ConferenceInvitationDeliverOptions() { ToastMessage = new ToastMessage("LI conference Invite") },
								new AsyncCallback(EndDeliver), invitation);
						}
					}
					else
						throw new InvalidOperationException(
							string.Format("Can't invite participants while the conversation is in the {0} state.", conv.State));
				}
				catch (Exception ex)
				{
					log.Error(string.Format("Failed to invite {0}", conv.Id), ex);
					base.SetAsCompleted(ex, true);
				}
			}

			/// <summary>
			/// For example, with three URIs where the second delivery fails, the count goes 3, 2,
			/// 1, 0. The result completes on the third callback, carrying the second delivery's
			/// exception.
			/// </summary>
			private void EndDeliver(IAsyncResult result)
			{
				try
				{
					ConferenceInvitation invitation = result.AsyncState as ConferenceInvitation;
					invitation.EndDeliver(result);
				}
				catch (Exception ex)
				{
					log.Error(string.Format("Failed to send invite {0}",
						(result.AsyncState as ConferenceInvitation).ConferenceUri), ex);
					// A failed delivery does not stop the others. It is only recorded for the
					// final completion.
					deliveryFailure = ex;
				}
				// Completed once, by the last delivery to end, with a failure if any delivery failed.
				if (System.Threading.Interlocked.Decrement(ref pendingDeliveries) == 0)
					base.SetAsCompleted(deliveryFailure, true);
			}


			/// <summary>
			/// The second step of the escalation path, run after the conference session join. It
			/// ends the join and then starts the configuration change.
			/// </summary>
			private void JoinCompleted(IAsyncResult result)
			{
				try
				{
					conv.ConferenceSession.EndJoin(result);
					// Sets access to Everyone and disables lobby bypass. The leader assignment is
					// passed as a raw cast value, and the session is passed as async state.
					conv.ConferenceSession.BeginModifyConferenceConfiguration(ConferenceAccessLevel.Everyone,
						LobbyBypass.Disabled, (AutomaticLeaderAssignment)0x8000, EndModifyConferenceConfiguration, conv.ConferenceSession);
				}
				catch (Exception ex)
				{
					log.Error("Failed to Join", ex);
					base.SetAsCompleted(ex, true);
				}
			}

			private void EndModifyConferenceConfiguration(IAsyncResult result)
			{
				try
				{
					conv.ConferenceSession.EndModifyConferenceConfiguration(result);
					// The URIs ride along as async state, and `EscalateToConferenceCompleted`
					// reads them back from there.
					conv.BeginEscalateToConference(new AsyncCallback(EscalateToConferenceCompleted), uris);
				}
				catch (Exception ex)
				{
					log.Error("Failed to Modify", ex);
					base.SetAsCompleted(ex, true);
				}
			}

			private void EscalateToConferenceCompleted(IAsyncResult result)
			{
				try
				{
					conv.EndEscalateToConference(result);
					ConferenceInvitation invitation = new ConferenceInvitation(conv);
					// The same counting and empty-list rule as the Established branch applies
					// here.
					pendingDeliveries = uris.Count;
					if (uris.Count == 0)
						base.SetAsCompleted(null, true);
					// Iterates the list passed as async state, which is the same list as `uris`.
					foreach (var item in result.AsyncState as List<string>)
					{
						invitation.BeginDeliver(item,
							new ConferenceInvitationDeliverOptions() { ToastMessage = new ToastMessage("LP conference Invite") },
							new AsyncCallback(EndDeliver), invitation);
					}
				}
				catch (Exception ex)
				{
					log.Error("Failed to escalate to conference", ex);
					base.SetAsCompleted(ex, true);
				}
			}


		}

		/// <summary>
		/// Removes one remote participant from the conference session.
		/// </summary>
		private class EjectParticipantAsyncResult : AsyncResultNoResult
		{
			public Conversation conversation;

			/// <summary>
			/// Sip: uri of the participant to eject.
			/// </summary>
			public string SIPUri;
			public EjectParticipantAsyncResult(Conversation conv, string uri,
				AsyncCallback callback, object state)
				: base(callback, state)
			{
				this.conversation = conv;
				this.SIPUri = uri;
			}

			public void Process()
			{
				try
				{
					// Outside the Established state the result completes with an error. The
					// same holds for promote, lock and unlock.
					if (conversation.State == ConversationState.Established)
					{
						// `First` throws if no remote participant has exactly this URI. The outer
						// catch then completes the result with that error.
						ConversationParticipant participant =
							conversation.RemoteParticipants.First(p => p.Uri == SIPUri);
						conversation.ConferenceSession.BeginEject(participant,
							(result) =>
							{
								try
								{
									conversation.ConferenceSession.EndEject(result);
									base.SetAsCompleted(null, true);
								}
								catch (Exception ex)
								{
									log.Error("Failed to eject participant", ex);
									base.SetAsCompleted(ex, true);
								}
							}, null);
					}
					else
						throw new InvalidOperationException(
							string.Format("Can't eject a participant while the conversation is in the {0} state.", conversation.State));
				}
				catch (Exception ex)
				{
					log.Error("Failed to eject participant", ex);
					base.SetAsCompleted(ex, true);
				}
			}
		}

		/// <summary>
		/// Raises one remote participant to the Leader role, found by exact URI as in eject.
		/// </summary>
		private class PromoteParticipantAsyncResult : AsyncResultNoResult
		{
			private Conversation conversation;
			private string uri;
			public PromoteParticipantAsyncResult(Conversation conv, string uri,
				AsyncCallback callback, object state)
				: base(callback, state)
			{
				this.conversation = conv;
				this.uri = uri;
			}

			public void Process()
			{
				try
				{
					if (conversation.State == ConversationState.Established)
					{
						ConversationParticipant participant =
							conversation.RemoteParticipants.First(p => p.Uri == uri);
						// This changes the participant's role, so the Role property event later
						// sets `isRoleChange`.
						conversation.ConferenceSession.BeginModifyRole(participant,
							ConferencingRole.Leader,
							(result) =>
							{
								try
								{
									conversation.ConferenceSession.EndModifyRole(result);
									base.SetAsCompleted(null, true);
								}
								catch (Exception ex)
								{
									log.Error("Failed to promote participant", ex);
									base.SetAsCompleted(ex, true);
								}
							}, null);
					}
					else
						throw new InvalidOperationException(
							string.Format("Can't promote a participant while the conversation is in the {0} state.", conversation.State));
				}
				catch (Exception ex)
				{
					log.Error("Failed to promote participant", ex);
					base.SetAsCompleted(ex, true);
				}
			}
		}

		/// <summary>
		/// Locks the conference through its session. The session's PropertiesChanged event then
		/// updates `isLocked`.
		/// </summary>
		private class LockConferenceAsyncResult : AsyncResultNoResult
		{
			public Conversation conversation;
			public LockConferenceAsyncResult(Conversation conv,
				AsyncCallback callback, object state)
				: base(callback, state)
			{
				this.conversation = conv;
			}

			public void Process()
			{
				try
				{
					if (conversation.State == ConversationState.Established)
					{
						// The outcome is reported only through this result, and both success and
						// failure complete it.
						conversation.ConferenceSession.BeginLockConference(
							(result) =>
							{
								try
								{
									conversation.ConferenceSession.EndLockConference(result);
									base.SetAsCompleted(null, true);
								}
								catch (Exception ex)
								{
									log.Error("Failed to lock conference", ex);
									base.SetAsCompleted(ex, true);
								}
							}, null);
					}
					else
						throw new InvalidOperationException(
							string.Format("Can't lock the conference while the conversation is in the {0} state.", conversation.State));
				}
				catch (Exception ex)
				{
					log.Error("Failed to lock conference", ex);
					base.SetAsCompleted(ex, true);
				}
			}
		}

		/// <summary>
		/// Reverses `LockConferenceAsyncResult` under the same state rule and with the same
		/// completion pattern.
		/// </summary>
		private class UnLockConferenceAsyncResult : AsyncResultNoResult
		{
			public Conversation conversation;
			public UnLockConferenceAsyncResult(Conversation conv,
				AsyncCallback callback, object state)
				: base(callback, state)
			{
				this.conversation = conv;
			}

			public void Process()
			{
				try
				{
					if (conversation.State == ConversationState.Established)
					{
						// The session's properties event records the unlock in `isLocked` and
						// raises `isRoleChange` again.
						conversation.ConferenceSession.BeginUnlockConference(
							(result) =>
							{
								try
								{
									conversation.ConferenceSession.EndUnlockConference(result);
									base.SetAsCompleted(null, true);
								}
								catch (Exception ex)
								{
									log.Error("Failed to unlock conference", ex);
									base.SetAsCompleted(ex, true);
								}
							}, null);
					}
					else
						throw new InvalidOperationException(
							string.Format("Can't unlock the conference while the conversation is in the {0} state.", conversation.State));
				}
				catch (Exception ex)
				{
					log.Error("Failed to unlock conference", ex);
					base.SetAsCompleted(ex, true);
				}
			}
		}
		#endregion Async Result Wrappers
	}
}
