/*
 * Defines a serializable ticket whose only data is a string ID. Create builds the ID from a user
 * name and fresh random bytes. Equals and GetHashCode both go by ID alone, so two tickets with the
 * same ID count as equal.
 */
using System;
using System.Runtime.Serialization;
using System.Security.Cryptography;

namespace DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts
{
    [Serializable]
    [DataContract]
    public class LITicket
    {
        [DataMember]
        public string ID { get; set; }

        public static LITicket Create(string userName)
        {
            // The 32 random bytes are Base64-encoded and appended to the name, so repeated calls
            // for the same user feed different input to the hash helper.
            byte[] nonce = new byte[32];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(nonce);
            }

            LITicket ticket = new LITicket();
            ticket.ID = CertificateHelper.GetMD5Hash16(userName + Convert.ToBase64String(nonce));
            return ticket;
        }

        public override bool Equals(object obj)
        {
            if (obj is LITicket)
                return this.ID == (obj as LITicket).ID;
            else
                return base.Equals(obj);
        }

        /// <summary>
        /// ID must be set before hashing, because its GetHashCode is called directly; equal IDs
        /// give equal hashes, which matches Equals.
        /// </summary>
        public override int GetHashCode()
        {
            return this.ID.GetHashCode();
        }
    }
}
