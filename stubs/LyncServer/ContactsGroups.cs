// Stand-in for the contact-list part of Microsoft's UCMA API (Microsoft.Rtc.Collaboration.ContactsGroups)
// that the chat service (013) calls. The in-process Lync stand-in keeps each user's groups and contacts
// while the platform runs; every change is sent to all of the user's subscribed endpoints.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Microsoft.Rtc.Signaling;

namespace Microsoft.Rtc.Collaboration.ContactsGroups
{
    public class Contact
    {
        public string Uri { get; internal set; }
        public string Name { get; set; }
        public int[] GroupIds { get; set; }
        public string ContactExtension { get; set; }

        internal Contact Copy()
        {
            var copy = (Contact)MemberwiseClone();
            copy.GroupIds = (int[])GroupIds.Clone();
            return copy;
        }
    }

    public class Group
    {
        public int GroupId { get; internal set; }
        public string Name { get; set; }
        public string GroupData { get; set; }

        internal Group Copy() { return (Group)MemberwiseClone(); }
    }

    public class ContactAddOptions
    {
        public ContactAddOptions() { GroupIds = new List<int>(); }

        public List<int> GroupIds { get; private set; }
    }

    /// <summary>Both spellings the chat code uses name the same three operations.</summary>
    public enum PublishOperation { Added, Modified, Deleted, Add = Added, Update = Modified, Remove = Deleted }

    public class NotificationItem<T>
    {
        internal NotificationItem(T item, PublishOperation operation) { Item = item; Operation = operation; }

        public T Item { get; private set; }
        public PublishOperation Operation { get; private set; }
    }

    public class ContactGroupNotificationEventArgs : EventArgs
    {
        internal ContactGroupNotificationEventArgs(IEnumerable<NotificationItem<Contact>> contacts, IEnumerable<NotificationItem<Group>> groups, bool full)
        {
            Contacts = new Collection<NotificationItem<Contact>>(contacts.ToList());
            Groups = new Collection<NotificationItem<Group>>(groups.ToList());
            IsFullNotification = full;
        }

        public Collection<NotificationItem<Contact>> Contacts { get; private set; }
        public Collection<NotificationItem<Group>> Groups { get; private set; }
        public bool IsFullNotification { get; private set; }
    }

    public enum CollaborationSubscriptionState { Subscribed, Terminated }

    public class PresenceSubscriptionStateChangedEventArgs : EventArgs
    {
        internal PresenceSubscriptionStateChangedEventArgs(CollaborationSubscriptionState state) { State = state; }

        public CollaborationSubscriptionState State { get; private set; }
    }

    public class ContactGroupServices
    {
        private static readonly NotificationItem<Contact>[] NoContacts = new NotificationItem<Contact>[0];
        private static readonly NotificationItem<Group>[] NoGroups = new NotificationItem<Group>[0];
        private readonly UserEndpoint endpoint;
        private bool subscribed;

        internal ContactGroupServices(UserEndpoint endpoint) { this.endpoint = endpoint; }

        public event EventHandler<ContactGroupNotificationEventArgs> NotificationReceived;
        public event EventHandler<PresenceSubscriptionStateChangedEventArgs> SubscriptionStateChange;

        private CollaborationPlatform Platform { get { return endpoint.Platform; } }

        /// <summary>Subscribes this endpoint; the first notification holds the whole list.</summary>
        public IAsyncResult BeginSubscribe(AsyncCallback callback, object state)
        {
            return Op.Run(callback, state, () =>
            {
                ContactGroupNotificationEventArgs full;
                lock (Platform.Sync)
                {
                    endpoint.RequireEstablished();
                    subscribed = true;
                    var user = Platform.User(endpoint.OwnerUri);
                    full = new ContactGroupNotificationEventArgs(
                        user.Contacts.Values.Select(c => new NotificationItem<Contact>(c.Copy(), PublishOperation.Added)),
                        user.Groups.Values.Select(g => new NotificationItem<Group>(g.Copy(), PublishOperation.Added)), true);
                }
                RaiseState(CollaborationSubscriptionState.Subscribed);
                Raise(full);
            });
        }

        public void EndSubscribe(IAsyncResult result) { Op.End(result); }

        public IAsyncResult BeginGetCachedContact(string contactUri, AsyncCallback callback, object state)
        {
            // Reads the stored list directly, so it answers before BeginSubscribe and sees changes
            // at once; the real service answers from the local cache that its subscription
            // notifications fill.
            return Op.RunFor(callback, state, () =>
            {
                lock (Platform.Sync)
                {
                    Contact contact;
                    return Platform.User(endpoint.OwnerUri).Contacts.TryGetValue(contactUri, out contact) ? contact.Copy() : null;
                }
            });
        }

        public Contact EndGetCachedContact(IAsyncResult result) { return Op.End<Contact>(result); }

        public IAsyncResult BeginGetCachedGroup(int groupId, AsyncCallback callback, object state)
        {
            return Op.RunFor(callback, state, () =>
            {
                lock (Platform.Sync)
                {
                    Group group;
                    return Platform.User(endpoint.OwnerUri).Groups.TryGetValue(groupId, out group) ? group.Copy() : null;
                }
            });
        }

        public Group EndGetCachedGroup(IAsyncResult result) { return Op.End<Group>(result); }

        public IAsyncResult BeginAddContact(string contactUri, ContactAddOptions options, AsyncCallback callback, object state)
        {
            return Change(callback, state, user =>
            {
                new RealTimeAddress(contactUri);
                if (user.Contacts.ContainsKey(contactUri)) throw new OperationFailureException(contactUri + " is already a contact.");
                var contact = new Contact { Uri = contactUri, GroupIds = (options == null ? new List<int>() : options.GroupIds).Distinct().ToArray() };
                user.Contacts[contactUri] = contact;
                return Contacts(contact, PublishOperation.Added);
            });
        }

        public void EndAddContact(IAsyncResult result) { Op.End(result); }

        public IAsyncResult BeginUpdateContact(Contact contact, AsyncCallback callback, object state)
        {
            return Change(callback, state, user =>
            {
                Contact stored;
                if (!user.Contacts.TryGetValue(contact.Uri, out stored)) throw new OperationFailureException(contact.Uri + " is not a contact.");
                stored.Name = contact.Name;
                stored.GroupIds = (contact.GroupIds ?? new int[0]).Distinct().ToArray();
                stored.ContactExtension = contact.ContactExtension;
                return Contacts(stored, PublishOperation.Modified);
            });
        }

        public void EndUpdateContact(IAsyncResult result) { Op.End(result); }

        public IAsyncResult BeginDeleteContact(string contactUri, AsyncCallback callback, object state)
        {
            return Change(callback, state, user =>
            {
                Contact stored;
                if (!user.Contacts.TryGetValue(contactUri, out stored)) throw new OperationFailureException(contactUri + " is not a contact.");
                user.Contacts.Remove(contactUri);
                return Contacts(stored, PublishOperation.Deleted);
            });
        }

        public void EndDeleteContact(IAsyncResult result) { Op.End(result); }

        public IAsyncResult BeginAddGroup(string name, string groupData, AsyncCallback callback, object state)
        {
            return Change(callback, state, user =>
            {
                if (string.IsNullOrEmpty(name) || user.Groups.Values.Any(g => g.Name == name)) throw new OperationFailureException("Group name missing or in use: " + name);
                var group = new Group { GroupId = user.NextGroupId++, Name = name, GroupData = groupData };
                user.Groups[group.GroupId] = group;
                return Groups(group, PublishOperation.Added);
            });
        }

        public void EndAddGroup(IAsyncResult result) { Op.End(result); }

        public IAsyncResult BeginUpdateGroup(Group group, AsyncCallback callback, object state)
        {
            return Change(callback, state, user =>
            {
                Group stored;
                if (!user.Groups.TryGetValue(group.GroupId, out stored)) throw new OperationFailureException("No group " + group.GroupId);
                if (user.Groups.Values.Any(g => g != stored && g.Name == group.Name)) throw new OperationFailureException("Group name in use: " + group.Name);
                stored.Name = group.Name;
                stored.GroupData = group.GroupData;
                return Groups(stored, PublishOperation.Modified);
            });
        }

        public void EndUpdateGroup(IAsyncResult result) { Op.End(result); }

        public IAsyncResult BeginDeleteGroup(int groupId, AsyncCallback callback, object state)
        {
            return Change(callback, state, user =>
            {
                Group stored;
                if (!user.Groups.TryGetValue(groupId, out stored)) throw new OperationFailureException("No group " + groupId);
                user.Groups.Remove(groupId);
                return Groups(stored, PublishOperation.Deleted);
            });
        }

        public void EndDeleteGroup(IAsyncResult result) { Op.End(result); }

        private static ContactGroupNotificationEventArgs Contacts(Contact contact, PublishOperation operation)
        {
            return new ContactGroupNotificationEventArgs(new[] { new NotificationItem<Contact>(contact.Copy(), operation) }, NoGroups, false);
        }

        private static ContactGroupNotificationEventArgs Groups(Group group, PublishOperation operation)
        {
            return new ContactGroupNotificationEventArgs(NoContacts, new[] { new NotificationItem<Group>(group.Copy(), operation) }, false);
        }

        /// <summary>Applies a change to the user's list and sends it to all of the user's subscribed endpoints.</summary>
        private IAsyncResult Change(AsyncCallback callback, object state, Func<UserData, ContactGroupNotificationEventArgs> change)
        {
            return Op.Run(callback, state, () =>
            {
                ContactGroupNotificationEventArgs delta;
                List<ContactGroupServices> told;
                lock (Platform.Sync)
                {
                    endpoint.RequireEstablished();
                    delta = change(Platform.User(endpoint.OwnerUri));
                    told = Platform.EndpointsOf(endpoint.OwnerUri).OfType<UserEndpoint>().Select(e => e.ContactGroupServices).Where(s => s.subscribed).ToList();
                }
                foreach (var services in told) services.Raise(delta);
            });
        }

        internal void Terminated()
        {
            if (!subscribed) return;
            subscribed = false;
            RaiseState(CollaborationSubscriptionState.Terminated);
        }

        private void Raise(ContactGroupNotificationEventArgs e)
        {
            var handler = NotificationReceived;
            if (handler != null) Server.Guard(() => handler(this, e));
        }

        private void RaiseState(CollaborationSubscriptionState state)
        {
            var handler = SubscriptionStateChange;
            if (handler != null) Server.Guard(() => handler(this, new PresenceSubscriptionStateChangedEventArgs(state)));
        }
    }
}
