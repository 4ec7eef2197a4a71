/*
 * Converts between the front end's Presence values and the chat kernel's PresenceStateAvailability
 * values, and turns Base64 text into UTF-8 strings. GetAvailabilityFromState parses a presence
 * name and then hands the result to GetAvailabilityFromPresence, so string input and enum input
 * share one mapping. The two switch methods are inverses for the eight listed members, and each
 * sends unmatched input to an offline value.
 */
using DRANOTRA.Common.DataContracts;
using System;
using System.Text;

namespace DRANOTRA.FrontEnd.Service
{
    public static class Extensions
    {
        /// <summary>
        /// Returns the UTF-8 text of a Base64 string. Any failure, such as null input or text that
        /// is not valid Base64, is caught and yields an empty string instead of an exception.
        /// </summary>
        public static string DecodeFromBase64(this string encodedString)
        {
            string decodedString = string.Empty;
            try
            {
                var decodedData = Convert.FromBase64String(encodedString);
                decodedString = Encoding.UTF8.GetString(decodedData);
            }
            catch (Exception)
            {                
            }

            return decodedString;
        }

        /// <summary>
        /// Maps a kernel availability value to Presence. The names differ in spelling (BeRightBack
        /// becomes Be_Right_Back), and the kernel's Offline becomes Offline_By_Request.
        /// </summary>
        public static Presence GetPresenceFromState(this Kernel.Common.Chat.Contracts.DataContracts.Requests.PresenceStateAvailability availability)
        {
            switch (availability)
            {
                case Kernel.Common.Chat.Contracts.DataContracts.Requests.PresenceStateAvailability.Away:
                    return Presence.Away;
                case Kernel.Common.Chat.Contracts.DataContracts.Requests.PresenceStateAvailability.BeRightBack:
                    return Presence.Be_Right_Back;
                case Kernel.Common.Chat.Contracts.DataContracts.Requests.PresenceStateAvailability.Busy:
                    return Presence.Busy;
                case Kernel.Common.Chat.Contracts.DataContracts.Requests.PresenceStateAvailability.DoNotDisturb:
                    return Presence.Do_Not_Disturb;
                case Kernel.Common.Chat.Contracts.DataContracts.Requests.PresenceStateAvailability.Offline:
                    return Presence.Offline_By_Request;
                case Kernel.Common.Chat.Contracts.DataContracts.Requests.PresenceStateAvailability.Online:
                    return Presence.Online;
                case Kernel.Common.Chat.Contracts.DataContracts.Requests.PresenceStateAvailability.Unknown:
                    return Presence.Unknown;
                case Kernel.Common.Chat.Contracts.DataContracts.Requests.PresenceStateAvailability.On_The_Phone:
                    return Presence.On_The_Phone;
                // Any value not listed above, such as an undefined integer cast to the enum, is
                // reported as Offline_By_Request.
                default:
                    return Presence.Offline_By_Request;
            }
        }

        /// <summary>
        /// Reverses GetPresenceFromState for the same eight members.
        /// </summary>
        public static Kernel.Common.Chat.Contracts.DataContracts.Requests.PresenceStateAvailability GetAvailabilityFromPresence(this Presence presence)
        {
            switch (presence)
            {
                case Presence.Away:
                    return Kernel.Common.Chat.Contracts.DataContracts.Requests.PresenceStateAvailability.Away;
                case Presence.Be_Right_Back:
                    return Kernel.Common.Chat.Contracts.DataContracts.Requests.PresenceStateAvailability.BeRightBack;
                case Presence.Busy:
                    return Kernel.Common.Chat.Contracts.DataContracts.Requests.PresenceStateAvailability.Busy;
                case Presence.Do_Not_Disturb:
                    return Kernel.Common.Chat.Contracts.DataContracts.Requests.PresenceStateAvailability.DoNotDisturb;
                case Presence.Offline_By_Request:
                    return Kernel.Common.Chat.Contracts.DataContracts.Requests.PresenceStateAvailability.Offline;
                case Presence.Online:
                    return Kernel.Common.Chat.Contracts.DataContracts.Requests.PresenceStateAvailability.Online;
                case Presence.Unknown:
                    return Kernel.Common.Chat.Contracts.DataContracts.Requests.PresenceStateAvailability.Unknown;
                case Presence.On_The_Phone:
                    return Kernel.Common.Chat.Contracts.DataContracts.Requests.PresenceStateAvailability.On_The_Phone;
                // Any Presence value not listed, including undefined integers, maps to the
                // kernel's Offline.
                default:
                    return Kernel.Common.Chat.Contracts.DataContracts.Requests.PresenceStateAvailability.Offline;
            }
        }

        /// <summary>
        /// Parses the name case-insensitively, so "busy" gives Presence.Busy and then
        /// PresenceStateAvailability.Busy. An unknown name throws ArgumentException and null throws
        /// ArgumentNullException. A numeric string such as "99" parses without error and, if no
        /// member has that value, ends in the default Offline branch.
        /// </summary>
        public static Kernel.Common.Chat.Contracts.DataContracts.Requests.PresenceStateAvailability GetAvailabilityFromState(this string state)
        {
            var presence = (Presence)Enum.Parse(typeof(Presence), state, true);

            return presence.GetAvailabilityFromPresence();
        }
    }
}
