/*
 * Extension helpers that copy contact-list and presence notifications from the collaboration SDK
 * into the service's LIContact and LIContactGroup objects, and convert between the SDK's
 * PresenceState and the contract's PresenceStateAvailability. UpdateContactPresenceStatus relies
 * on GetAvailabilityFromState to decide whether incoming presence is usable, and UpdateContact
 * relies on IsContactTagged to read a tag flag out of the contact's extension XML. The update
 * methods change the objects passed to them in place. The two converters map in opposite
 * directions, and every value that is not recognised falls back to a fixed default.
 */
namespace DRANOTRA.Kernel.Chat.Impl
{
    using System;
    using DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts;
    using DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts.Requests;
    using DRANOTRA.Kernel.Common.Chat.Contracts.Interfaces;
    using Microsoft.Rtc.Collaboration.ContactsGroups;
    using Microsoft.Rtc.Collaboration.Presence;
    using System.Xml;
    using System.Linq;

    public static class Extensions
    {
        /// <summary>
        /// Merges a presence notification into the contact; empty or unknown incoming values never
        /// overwrite what the contact already holds.
        /// </summary>
        public static void UpdateContactPresenceStatus(this LIContact contact, RemotePresentityNotification notification)
        {
            // The URI is overwritten unconditionally, so the contact takes the identity of
            // whatever presentity the notification carries, even when every other field below is
            // skipped.
            contact.Uri = notification.PresentityUri;
            // A null aggregated state maps to Unknown in GetAvailabilityFromState, so a
            // notification that carries no presence keeps the contact's previous Presence value.
            if (notification.AggregatedPresenceState.GetAvailabilityFromState() != PresenceStateAvailability.Unknown)
                contact.Presence = notification.AggregatedPresenceState.GetAvailabilityFromState();
            // If neither note has text, NoteValue is left as it was, so a note cleared on the
            // server is not cleared on the contact.
            bool foundDynamicNotes = false;
            // The out-of-office note takes precedence; the personal note is used only when there
            // is no non-empty out-of-office message.
            if (notification.OutOfOfficeNote != null)
            {
                if (!String.IsNullOrEmpty(notification.OutOfOfficeNote.Message))
                {
                    contact.NoteValue = notification.OutOfOfficeNote.Message;
                    foundDynamicNotes = true;
                }
            }
            if (notification.PersonalNote != null && !foundDynamicNotes)
            {
                if (!String.IsNullOrEmpty(notification.PersonalNote.Message))
                {
                    contact.NoteValue = notification.PersonalNote.Message;
                    foundDynamicNotes = true;
                }
            }

            // Each card field is copied only when non-empty, so a card that carries just a display
            // name updates that one field and keeps the stored photo, email and so on.
            if (notification.ContactCard != null)
            {
                if (!String.IsNullOrEmpty(notification.ContactCard.DisplayName))
                    contact.DisplayName = notification.ContactCard.DisplayName;
                if (!String.IsNullOrEmpty(notification.ContactCard.PhotoUri))
                {
                    contact.PhotoUri = notification.ContactCard.PhotoUri;
                }
                if (!String.IsNullOrEmpty(notification.ContactCard.PhotoHashValue))
                    contact.PhotoHashValue = notification.ContactCard.PhotoHashValue;
                if (!String.IsNullOrEmpty(notification.ContactCard.EmailAddress))
                    contact.EmailAddress = notification.ContactCard.EmailAddress;
                // This flag is always copied, unlike the text fields, so a false value overwrites
                // true.
                contact.IsAllowedToShowPhoto = notification.ContactCard.IsAllowedToShowPhoto;
                // A null PhoneNumbers collection leaves the stored numbers untouched, whereas an
                // empty collection replaces them with a new empty dictionary.
                if (notification.ContactCard.PhoneNumbers != null)
                {
                    // An empty phone list from the server clears every stored number, while a
                    // non-empty list only adds or updates and never removes a type.
                    if (notification.ContactCard.PhoneNumbers.Count > 0)
                    {
                        foreach (Microsoft.Rtc.Collaboration.Presence.PhoneNumber phoneNumber in notification.ContactCard.PhoneNumbers)
                        {
                            // The dictionary is created on the first number, so a contact that had
                            // no numbers gets one only when the server sends at least one entry.
                            if (contact.PhoneNumbers == null)
                                contact.PhoneNumbers = new System.Collections.Generic.Dictionary<string, string>();
                            // Keys are phone types and values drop the "tel:" prefix, e.g.
                            // "tel:+15550100" is stored as "+15550100"; a new type with a null Uri
                            // falls through to the else branch and is skipped there.
                            if (!contact.PhoneNumbers.ContainsKey(phoneNumber.PhoneType) && phoneNumber.Uri != null)
                                contact.PhoneNumbers.Add(phoneNumber.PhoneType, phoneNumber.Uri.Replace("tel:", ""));
                            else
                            {
                                if (phoneNumber.Uri != null)
                                {
                                    // Only a changed number is written back; if one notification
                                    // lists the same phone type twice, the last entry's number is
                                    // the one kept.
                                    if (contact.PhoneNumbers[phoneNumber.PhoneType] != phoneNumber.Uri.Replace("tel:", ""))
                                        contact.PhoneNumbers[phoneNumber.PhoneType] = phoneNumber.Uri.Replace("tel:", "");
                                }
                            }
                        }
                    }
                    else
                        contact.PhoneNumbers = new System.Collections.Generic.Dictionary<string, string>();
                }
            }
            // this data is coming underneath ContactCard
            if (notification.ContactCard != null && !String.IsNullOrEmpty(notification.ContactCard.JobTitle))
                contact.JobTitle = notification.ContactCard.JobTitle;

            // IconUri is checked only for null, not for empty, so an empty IconUri does replace
            // the stored one, unlike the string fields above.
            if (notification.ContactCard != null && notification.ContactCard.IconUri != null)
                contact.IconUri = notification.ContactCard.IconUri;
        }

        /// <summary>
        /// Returns true only when the first child element of the wrapped extension XML has
        /// tag="true" in any case; unparsable XML gives false.
        /// </summary>
        public static bool IsContactTagged(this NotificationItem<Contact> c)
        {
            // The default of false also covers a null or empty ContactExtension, for which no
            // parsing is attempted.
            bool isTagged = false;
            if (!string.IsNullOrEmpty(c.Item.ContactExtension))
            {
                XmlDocument doc = new XmlDocument();
                try
                {
                    // Wrapping in a root element lets several top-level fragments parse as one
                    // document.
                    doc.LoadXml("<root>" + c.Item.ContactExtension + "</root>");
                    XmlElement element = doc.DocumentElement;
                    XmlNodeList childNodes = element.ChildNodes; // this may have multiple ChildNodes
                    if (childNodes != null)
                    {
                        if (childNodes.Count > 0)
                        {
                            // Only the first child is examined, so "<a tag='false'/><b
                            // tag='true'/>" gives false; a leading text node has no attribute
                            // collection, so the lookup throws and the catch below returns false.
                            XmlNode node = childNodes[0];
                            if (node.Attributes["tag"] != null)
                            {
                                if (!string.IsNullOrEmpty(node.Attributes["tag"].Value))
                                    isTagged = node.Attributes["tag"].Value.Equals("true", System.StringComparison.OrdinalIgnoreCase);
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    return false;
                }
            }
            return isTagged;
        }

        /// <summary>
        /// Replaces the group list with a new list of the notification's group IDs and recomputes
        /// IsTagged from the extension XML on every call; presence and card fields are left to
        /// UpdateContactPresenceStatus.
        /// </summary>
        public static void UpdateContact(this NotificationItem<Contact> con, LIContact contact)
        {
            contact.Uri = con.Item.Uri;
            contact.ContactGroups = con.Item.GroupIds.ToList();
            contact.IsTagged = IsContactTagged(con);
        }

        public static void UpdateGroup(this NotificationItem<Group> g, LIContactGroup group, int count)
        {
            // The count argument comes from the caller and is used only to pick the display name
            // for the "~" group; GroupData is copied unchanged.
            group.GroupID = g.Item.GroupId;
            // A group named "~" is shown as "All Contacts" when count is 2 and as "Other Contacts"
            // otherwise.
            group.Name = (g.Item.Name == "~") ? ((count == 2) ? "All Contacts" : "Other Contacts") : g.Item.Name;
            group.GroupData = g.Item.GroupData;
        }

        /// <summary>
        /// Unmapped values, including Unknown, fall back to UserAvailable.
        /// </summary>
        public static PresenceState GetStateFromRequest(this PresenceStateAvailability presenceStateAvailability)
        {
            // The initial value and the default case both give UserAvailable, so Unknown and any
            // unlisted value report the user as available.
            PresenceState state = PresenceState.UserAvailable;
            switch (presenceStateAvailability)
            {
                case PresenceStateAvailability.Available:
                    state = PresenceState.UserAvailable;
                    break;
                case PresenceStateAvailability.Away:
                    state = PresenceState.UserAway;
                    break;
                case PresenceStateAvailability.BeRightBack:
                    state = PresenceState.UserBeRightBack;
                    break;
                case PresenceStateAvailability.Busy:
                    state = PresenceState.UserBusy;
                    break;
                case PresenceStateAvailability.DoNotDisturb:
                    state = PresenceState.UserDoNotDisturb;
                    break;
                case PresenceStateAvailability.Offline:
                    state = PresenceState.UserOffline;
                    break;
                case PresenceStateAvailability.OutOfOffice:
                    // OutOfOffice maps to UserOffWork; GetAvailabilityFromState turns it back into
                    // OutOfOffice only when UserOffWork's availability differs from every
                    // availability it checks first.
                    state = PresenceState.UserOffWork;
                    break;
                default:
                    state = PresenceState.UserAvailable;
                    break;
            }
            return state;
        }

        /// <summary>
        /// Compares availability values only, so any state sharing a standard availability maps to
        /// it; None becomes Offline and anything else, or null, becomes Unknown.
        /// </summary>
        public static PresenceStateAvailability GetAvailabilityFromState(this PresenceState presenceState)
        {
            // The checks run in order and the first match wins, so if two standard states share
            // one availability value, the earlier one in the chain is returned.
            PresenceStateAvailability state = PresenceStateAvailability.Unknown;
            if (presenceState != null)
            {
                if (presenceState.Availability == PresenceState.UserAvailable.Availability)
                    state = PresenceStateAvailability.Available;
                else if (presenceState.Availability == PresenceState.UserAway.Availability)
                    state = PresenceStateAvailability.Away;
                else if (presenceState.Availability == PresenceState.UserBeRightBack.Availability)
                    state = PresenceStateAvailability.BeRightBack;
                else if (presenceState.Availability == PresenceState.UserBusy.Availability)
                    state = PresenceStateAvailability.Busy;
                else if (presenceState.Availability == PresenceState.UserDoNotDisturb.Availability)
                    state = PresenceStateAvailability.DoNotDisturb;
                else if (presenceState.Availability == PresenceState.UserOffline.Availability)
                    state = PresenceStateAvailability.Offline;
                else if (presenceState.Availability == PresenceState.UserOffWork.Availability)
                    state = PresenceStateAvailability.OutOfOffice;
                else if (presenceState.Availability == PresenceAvailability.None)
                    state = PresenceStateAvailability.Offline;
            }
            return state;
        }

        /// <summary>
        /// Every whitespace character is removed, including inner ones, e.g. " a b\nc " becomes
        /// "abc".
        /// </summary>
        public static string RemoveAllWhiteSpacesFromString(this string input)
        {
           // \s removes spaces, tabs and line breaks; a null input throws.
           return System.Text.RegularExpressions.Regex.Replace(input, @"\s", "");
        }
    }
}
