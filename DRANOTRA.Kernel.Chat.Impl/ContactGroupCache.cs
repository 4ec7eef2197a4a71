/*
 * Keeps an in-memory view of the user's contacts, keyed by RealTimeAddress, and of contact groups,
 * keyed by group id; one lock guards both. Contact/group notifications add, update in place or
 * delete entries. Remote presence notifications refresh only contacts already cached, while a
 * local presence notification creates the owner's entry first. Presence changes found under the
 * lock are raised through CacheContactPresenceChanged after the lock is released. Readers get the
 * cached LIContact objects themselves, so callers can change them outside the lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

using DRANOTRA.Kernel.Common.Chat.Contracts.Interfaces;
using DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts;
using DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts.Requests;

using Microsoft.Rtc.Signaling;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.Presence;
using Microsoft.Rtc.Collaboration.ContactsGroups;

using log4net.Appender;
using log4net;
using log4net.Config;





namespace DRANOTRA.Kernel.Chat.Impl
{
    public class ContactGroupCache
    {
        private static readonly log4net.ILog log = DRANOTRA.Kernel.Common.Log.LogManagerWrapper.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        
        /// <summary>
        /// Each access builds a new RealTimeAddress from a URI string, so lookups depend on how
        /// that type compares keys for equality.
        /// </summary>
        private Dictionary<RealTimeAddress, LIContact> contacts = new Dictionary<RealTimeAddress, LIContact>();
       private Dictionary<int, LIContactGroup> groups = new Dictionary<int, LIContactGroup>();
        /// <summary>
        /// One lock covers both dictionaries and the in-place edits made to cached contact and
        /// group objects.
        /// </summary>
        private object @lock = new object();

        public event EventHandler<ContactPresenceChangedEventArgs> CacheContactPresenceChanged;

        /// <summary>
        /// Subscribers run synchronously on the thread that delivered the notification.
        /// </summary>
        protected virtual void ContactPresenceChanged(ContactPresenceChangedEventArgs e)
        {
            if (CacheContactPresenceChanged != null)
                CacheContactPresenceChanged(this, e);
        }

        /// <summary>
        /// Returns a new list, but the group objects in it are the cached ones.
        /// </summary>
        internal List<LIContactGroup> GetGroups()
        {
            lock (@lock)
                return groups.Values.ToList<LIContactGroup>();
        }

        /// <summary>
        /// Scans every cached contact. Contacts with null ContactGroups, such as placeholders made
        /// by GetContact, are skipped, and an unknown groupId gives an empty list.
        /// </summary>
        internal List<LIContact> getContactsInGroup(int groupId)
        {
            List<LIContact> contactsInGroup = new List<LIContact>();
            lock (@lock)
            {
                foreach (LIContact c in contacts.Values)
                {
                    if (c.ContactGroups != null)
                    {
                        if (c.ContactGroups.Contains(groupId))
                            contactsInGroup.Add(c);
                    }
                }
            }

            return contactsInGroup;
        }

        internal void UpdateCache(ContactGroupNotificationEventArgs e)
        {
            log.DebugFormat("Receiced Contact Group Notification. Full: {0}", e.IsFullNotification);
            lock (@lock)
            {
                // Contacts are handled before groups. A null or empty collection is skipped.
                if (e.Contacts != null && e.Contacts.Count > 0)
                {
                    foreach (NotificationItem<Contact> c in e.Contacts)
                    {
                        RealTimeAddress uri = new RealTimeAddress(c.Item.Uri);
                        LIContact existing = null;
                        if (contacts.ContainsKey(uri))
                        {
                            existing = contacts[uri];
                        }
                        // Both Added and Modified create the contact if it is not cached, or
                        // update the cached object in place if it is.
                        if (c.Operation == PublishOperation.Added || c.Operation == PublishOperation.Modified)
                        {
                            if (existing == null)
                            {
                                //add the new contact
                                existing = new LIContact();
                                //Telephone numbers contain a "+"; show the number itself as the name.
                                if (c.Item.Uri.Contains("+"))
                                {
                                    // Phone-number contacts start Offline and untagged;
                                    // HandleUpdate keeps them Offline while no aggregated state
                                    // arrives.
                                    existing.Presence = PresenceStateAvailability.Offline;
                                    existing.Uri = c.Item.Uri;
                                    int toTagIndex = c.Item.Uri.IndexOf("@");
                                    // Takes the text between the four-character scheme prefix and
                                    // the "@"; "sip:+15550100@host" gives "+15550100". With no "@"
                                    // it runs to the end: "tel:+15550100" gives "+15550100".
                                    if (toTagIndex < 0)
                                        toTagIndex = c.Item.Uri.Length;
                                    // This assumes an "@" does not occur before index 4 and the
                                    // URI is at least four characters long. Otherwise Substring
                                    // throws, and the rest of the notification is not applied.
                                    string phoneNumber = c.Item.Uri.Substring(4, toTagIndex - 4);
                                    existing.DisplayName = phoneNumber;
                                    // Copies the group ids so the cache does not share the
                                    // notification's collection.
                                    existing.ContactGroups = new List<int>(c.Item.GroupIds);
                                    existing.IsTagged = false;
                                }
                                else
                                {
                                    existing.Uri = c.Item.Uri;
                                    // Falls back to the URI when the contact has no name.
                                    existing.DisplayName = string.IsNullOrEmpty(c.Item.Name) ? c.Item.Uri : c.Item.Name;
                                    existing.ContactGroups = new List<int>(c.Item.GroupIds);
                                    existing.IsTagged = c.IsContactTagged();
                                }
                                // Add cannot collide, because existing is null only when the key
                                // is absent.
                                contacts.Add(uri, existing);
                            }
                            else
                            {
                                //update the existing contact
                                c.UpdateContact(existing); ;
                            }
                        }
                        if (c.Operation == PublishOperation.Deleted)
                        {
                            // Removing a URI that is not cached does nothing.
                            contacts.Remove(uri);
                        }
                    }
                }
                if (e.Groups != null && e.Groups.Count > 0)
                {
                    foreach (NotificationItem<Group> g in e.Groups)
                    {
                        LIContactGroup existing = null;
                        if (groups.ContainsKey(g.Item.GroupId))
                        {
                            existing = groups[g.Item.GroupId];
                        }
                        if (g.Operation == PublishOperation.Added || g.Operation == PublishOperation.Modified)
                        {
                            if (existing == null)
                            {
                                //add the new group
                                existing = new LIContactGroup();
                                existing.GroupID = g.Item.GroupId;
                                // A group named "~" is labelled by how many groups this
                                // notification carries. With the "~" group and one other, there
                                // are 2 items, so it is "All Contacts". With three or more items
                                // it is "Other Contacts".
                                existing.Name = g.Item.Name == "~" ? e.Groups.Count == 2 ? "All Contacts" : "Other Contacts" : g.Item.Name;
                                existing.GroupData = g.Item.GroupData;
                                groups.Add(g.Item.GroupId, existing);
                            }
                            else
                            {
                                //update the existing group
                                g.UpdateGroup(existing, e.Groups.Count);
                            }

                        }
                        if (g.Operation == PublishOperation.Deleted)
                        {
                             // Deleting a group leaves its id in any contact's ContactGroups list.
                             groups.Remove(g.Item.GroupId);
                        }
                    }
                }
            }

        }

        /// <summary>
        /// These presence overloads take no lock of their own; HandleUpdate takes it per notification.
        /// </summary>
        internal void UpdateCache(RemotePresentitiesNotificationEventArgs e)
        {
            // The lock is taken per notification, so other threads can read or write between
            // items.
            foreach (RemotePresentityNotification rpn in e.Notifications)
                HandleUpdate(rpn);
        }


        internal void UpdateCache(IEnumerable<RemotePresentityNotification> collection)
        {
            foreach (RemotePresentityNotification rpn in collection)
                HandleUpdate(rpn);
        }

        /// <summary>
        /// Updates only contacts already in the cache; presence for unknown URIs is ignored.
        /// </summary>
        private void HandleUpdate (RemotePresentityNotification rpn)
        {
            ContactPresenceChangedEventArgs changed = null;
            lock (@lock)
            {
                if (contacts.ContainsKey(new RealTimeAddress(rpn.PresentityUri)))
                {
                    LIContact contact = contacts[new RealTimeAddress(rpn.PresentityUri)];

                    // A phone-number URI with no aggregated state is shown Offline, with the bare
                    // number as its name. A contact card later in this method can still replace
                    // that name.
                    if ((rpn.AggregatedPresenceState == null) && rpn.PresentityUri.Contains("+"))
                    {
                        //Phone #. don't show presence.
                        contact.Presence = PresenceStateAvailability.Offline;

                        int toTagIndex = rpn.PresentityUri.IndexOf("@");
                        if (toTagIndex < 0)
                            toTagIndex = rpn.PresentityUri.Length;
                        //remove the scheme prefix
                        string phoneNumber = rpn.PresentityUri.Substring(4, toTagIndex - 4);
                        contact.DisplayName = phoneNumber;
                    }
                    else
                    {
                        // An Unknown reading keeps the stored presence. Once the stored presence
                        // is known, an event is raised on every notification, even if nothing
                        // changed. The event carries the new reading, so stored Away plus an
                        // Unknown reading raises Unknown.
                        if (rpn.AggregatedPresenceState.GetAvailabilityFromState() != PresenceStateAvailability.Unknown)
                            contact.Presence = rpn.AggregatedPresenceState.GetAvailabilityFromState();

                        if (contact.Presence != PresenceStateAvailability.Unknown)
                        {
                            changed = new ContactPresenceChangedEventArgs() { SipURI = rpn.PresentityUri, Availability = rpn.AggregatedPresenceState.GetAvailabilityFromState() };
                        }
                    }

                    // An out-of-office note wins when it is present. If that note object exists
                    // but its message is empty, the personal note is not consulted. An empty note
                    // never clears a stored value.
                    bool customNoteFound = false;
                    if (rpn.OutOfOfficeNote != null)
                    {
                        if (!String.IsNullOrEmpty(rpn.OutOfOfficeNote.Message))
                        {
                            contact.NoteValue = rpn.OutOfOfficeNote.Message;
                            customNoteFound = true;
                        }
                    }
                    else if (rpn.PersonalNote != null)
                    {
                        if (!String.IsNullOrEmpty(rpn.PersonalNote.Message) && !customNoteFound)
                        {
                            contact.NoteValue = rpn.PersonalNote.Message;
                        }
                    }

                    // Card fields overwrite only when they are non-empty, except
                    // IsAllowedToShowPhoto, which is always taken from the card.
                    if (rpn.ContactCard != null)
                    {
                        if (!String.IsNullOrEmpty(rpn.ContactCard.DisplayName))
                            contact.DisplayName = rpn.ContactCard.DisplayName;
                        if (!String.IsNullOrEmpty(rpn.ContactCard.PhotoUri))
                            contact.PhotoUri = rpn.ContactCard.PhotoUri;
                        if (!String.IsNullOrEmpty(rpn.ContactCard.PhotoHashValue))
                            contact.PhotoHashValue = rpn.ContactCard.PhotoHashValue;
                        if (!String.IsNullOrEmpty(rpn.ContactCard.EmailAddress))
                            contact.EmailAddress = rpn.ContactCard.EmailAddress;
                        contact.IsAllowedToShowPhoto = rpn.ContactCard.IsAllowedToShowPhoto;
                        if (rpn.ContactCard.PhoneNumbers != null)
                        {
                            if (rpn.ContactCard.PhoneNumbers.Count > 0)
                            {

                                // The first number per PhoneType is kept, and later numbers of the
                                // same type are ignored; "tel:+15550100" is stored as "+15550100".
                                // An empty list clears the numbers, and a null list leaves them
                                // unchanged.
                                foreach (PhoneNumber pn in rpn.ContactCard.PhoneNumbers)
                                {
                                    if (contact.PhoneNumbers == null)
                                        contact.PhoneNumbers = new Dictionary<string, string>();

                                    if (!contact.PhoneNumbers.ContainsKey(pn.PhoneType) && pn.Uri != null)
                                        contact.PhoneNumbers.Add(pn.PhoneType, pn.Uri.Replace("tel:", ""));
                                }
                            }
                            else
                                contact.PhoneNumbers = new Dictionary<string, string>();
                        }

                        if (!String.IsNullOrEmpty(rpn.ContactCard.JobTitle))
                            contact.JobTitle = rpn.ContactCard.JobTitle;
                        if (rpn.ContactCard.IconUri != null)
                            contact.IconUri = rpn.ContactCard.IconUri;
                    }
                    // The cached object was already changed in place; this writes back the same
                    // reference.
                    contacts[new RealTimeAddress(rpn.PresentityUri)] = contact;
                }
            }
            // Raised after the lock is released, so a handler that takes its own locks cannot
            // deadlock with a thread that holds one of them and reads this cache.
            if (changed != null)
                ContactPresenceChanged(changed);
        }

        /// <summary>
        /// Handles the signed-in user's own presence, adding an entry for uri with empty groups if
        /// needed. Unlike HandleUpdate, it overwrites a stored phone number of the same type when
        /// the number changes.
        /// </summary>
        internal void UpdateCache(LocalPresentityNotificationEventArgs self, string uri)
        {
            ContactPresenceChangedEventArgs changed = null;
            lock (@lock)
            {
                if (!contacts.ContainsKey(new RealTimeAddress(uri)))
                    contacts.Add(new RealTimeAddress(uri), new LIContact() { Uri = uri, ContactGroups = new List<int>() });
                // The entry added above is read and updated under the same lock.
                if (contacts.ContainsKey(new RealTimeAddress(uri)))
                {
                    LIContact contact = contacts[new RealTimeAddress(uri)];
                    // A notification without an aggregated presence state reads as Unknown.
                    PresenceStateAvailability availability = self.AggregatedPresenceState.GetAvailabilityFromState();

                    if (availability != PresenceStateAvailability.Unknown)
                        contact.Presence = availability;

                    if (contact.Presence != PresenceStateAvailability.Unknown)
                    {
                        // The event carries this reading, which may be Unknown when an earlier
                        // known presence is kept.
                        changed = new ContactPresenceChangedEventArgs() { SipURI = uri, Availability = availability };
                    }

                    bool customNoteFound = false;
                    if (self.OutOfOfficeNote != null)
                    {
                        if (!String.IsNullOrEmpty(self.OutOfOfficeNote.Message))
                        {
                            contact.NoteValue = self.OutOfOfficeNote.Message;
                            customNoteFound = true;
                        }
                    }
                    else if (self.PersonalNote != null)
                    {
                        if (!String.IsNullOrEmpty(self.PersonalNote.Message) && !customNoteFound)
                        {
                            contact.NoteValue = self.PersonalNote.Message;
                        }
                    }

                    if (self.ContactCard != null)
                    {
                        if (!String.IsNullOrEmpty(self.ContactCard.DisplayName))
                            contact.DisplayName = self.ContactCard.DisplayName;
                        if (!String.IsNullOrEmpty(self.ContactCard.PhotoUri))
                            contact.PhotoUri = self.ContactCard.PhotoUri;
                        if (!String.IsNullOrEmpty(self.ContactCard.PhotoHashValue))
                            contact.PhotoHashValue = self.ContactCard.PhotoHashValue;
                        if (!String.IsNullOrEmpty(self.ContactCard.EmailAddress))
                            contact.EmailAddress = self.ContactCard.EmailAddress;
                        contact.IsAllowedToShowPhoto = self.ContactCard.IsAllowedToShowPhoto;
                        if (self.ContactCard.PhoneNumbers != null)
                        {
                            if (self.ContactCard.PhoneNumbers.Count > 0)
                            {
                                foreach (PhoneNumber pn in self.ContactCard.PhoneNumbers)
                                {
                                    if (contact.PhoneNumbers == null)
                                        contact.PhoneNumbers = new Dictionary<string, string>();

                                    if (!contact.PhoneNumbers.ContainsKey(pn.PhoneType) && pn.Uri != null)
                                    {
                                        contact.PhoneNumbers.Add(pn.PhoneType, pn.Uri.Replace("tel:", ""));
                                    }
                                    else if (pn.Uri != null)
                                    {
                                        // For example, a stored work number "+15550100" becomes
                                        // "+15550199" when the card's work number is
                                        // "tel:+15550199".
                                        string number = pn.Uri.Replace("tel:", "");
                                        if (contact.PhoneNumbers[pn.PhoneType] != number)
                                            contact.PhoneNumbers[pn.PhoneType] = number;
                                    }
                                }
                            }
                            else
                                contact.PhoneNumbers = new Dictionary<string, string>();
                        }

                        if (!String.IsNullOrEmpty(self.ContactCard.JobTitle))
                            contact.JobTitle = self.ContactCard.JobTitle;
                        if (self.ContactCard.IconUri != null)
                            contact.IconUri = self.ContactCard.IconUri;
                    }
                    contacts[new RealTimeAddress(uri)] = contact;
                }
            }
            // Raised after the lock is released, as for remote presence.
            if (changed != null)
                ContactPresenceChanged(changed);
        }

        /// <summary>
        /// A miss adds a placeholder that has only Uri set and null ContactGroups, so HasContact is
        /// true from then on. The returned object is the cached one.
        /// </summary>
        internal LIContact GetContact(string uri)
        {
            lock (@lock)
            {
                if (!contacts.ContainsKey(new RealTimeAddress(uri)))
                    contacts.Add(new RealTimeAddress(uri), new LIContact() { Uri = uri });
                return contacts[new RealTimeAddress(uri)];
            }
        }

        /// <summary>
        /// Replaces the whole entry under the key made from contact.Uri; a null Uri makes the
        /// RealTimeAddress constructor fail.
        /// </summary>
        internal void UpdateCache(LIContact contact)
        {
            lock (@lock)
            {
                contacts[new RealTimeAddress(contact.Uri)] = contact;
            }
        }

        internal bool HasContact(string uri)
        {
            lock (@lock)
                return contacts.ContainsKey(new RealTimeAddress(uri));
        }

        /// <summary>
        /// Throws KeyNotFoundException for an uncached URI. Returns the cached list itself, which
        /// is null for a placeholder made by GetContact.
        /// </summary>
        internal List<int> GetContactGroups(string uri)
        {
           lock (@lock)
               return contacts[new RealTimeAddress(uri)].ContactGroups;
        }

        /// <summary>
        /// Does nothing if the owner is not cached.
        /// </summary>
        internal void UpdateVoiceSettings(bool isEvEnabled, string ownerUri)
        {
            lock (@lock)
            {
                if (contacts.ContainsKey(new RealTimeAddress(ownerUri)))
                {
                    LIContact temp = contacts[new RealTimeAddress(ownerUri)];
                  
                    temp.IsEVEnabled = isEvEnabled;
                    
                    contacts[new RealTimeAddress(ownerUri)] = temp;
                }
            }
        }
    }

    
}
