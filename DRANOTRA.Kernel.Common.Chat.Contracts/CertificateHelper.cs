namespace DRANOTRA.Kernel.Common.Chat.Contracts
{
    #region

    using System;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;
    using System.Text;

    #endregion

    /// <summary>
    /// Looks up certificates in the LocalMachine store by hand and builds short hex strings from
    /// MD5 hashes.
    /// </summary>
    public static class CertificateHelper
    {
        #region Methods

        /// <summary>
        /// Gets a X509certificate from the local store by hand.
        /// Not done automatically by some binding types.
        /// </summary>
        /// <param name="friendlyName">
        /// Friendly name to look for
        /// </param>
        /// <returns>
        /// The <see cref="X509Certificate2"/>.
        /// </returns>
        public static X509Certificate2 GetLocalCertificateByFriendlyName(string friendlyName)
        {
            // With no store name given, X509Store opens the My (personal) store of the local
            // machine.
            System.Security.Cryptography.X509Certificates.X509Store store = new System.Security.Cryptography.X509Certificates.X509Store(StoreLocation.LocalMachine);
            store.Open(System.Security.Cryptography.X509Certificates.OpenFlags.ReadOnly);
            System.Security.Cryptography.X509Certificates.X509Certificate2Collection certificateCollection = store.Certificates;
            // The collection is copied out before Close, so the search below runs with the store
            // already closed.
            store.Close();

            // Returns the first match in store order; with several matching certificates, which
            // one is returned depends on that order.
            foreach (System.Security.Cryptography.X509Certificates.X509Certificate2 certificate in certificateCollection)
            {
                // The comparison ignores case. A certificate whose FriendlyName is null would
                // throw here, and a null friendlyName never matches.
                if (certificate.FriendlyName.Equals(friendlyName, System.StringComparison.OrdinalIgnoreCase))
                {
                    return certificate;
                }
            }

            // Callers must handle null when no certificate matches.
            return null;
        }

        /// <summary>
        /// Matches the full Issuer distinguished-name string, ignoring case, and returns the first
        /// certificate whose issuer matches.
        /// </summary>
        public static X509Certificate2 GetLocalCertificateByIssuer(string issuer)
        {
            System.Security.Cryptography.X509Certificates.X509Store store = new System.Security.Cryptography.X509Certificates.X509Store(StoreLocation.LocalMachine);
            store.Open(System.Security.Cryptography.X509Certificates.OpenFlags.ReadOnly);
            System.Security.Cryptography.X509Certificates.X509Certificate2Collection certificateCollection = store.Certificates;
            // The collection is copied out before Close, so the search below runs with the store
            // already closed.
            store.Close();

            foreach (System.Security.Cryptography.X509Certificates.X509Certificate2 certificate in certificateCollection)
            {
                if (certificate.Issuer.Equals(issuer, System.StringComparison.OrdinalIgnoreCase))
                {
                    return certificate;
                }
            }

            // Callers must handle null when no certificate matches.
            return null;
        }

        /// <summary>
        /// Returns 16 hex characters: only the eight even-indexed bytes of the 16-byte MD5 hash are
        /// used, two hex digits each.
        /// </summary>
        public static string GetMD5Hash16(string input)
        {
            System.Security.Cryptography.MD5 md5Hash = System.Security.Cryptography.MD5.Create();
            // Encoding.Default is the system ANSI code page, so non-ASCII input can hash
            // differently on machines with other settings. A null input throws.
            byte[] data = md5Hash.ComputeHash(Encoding.Default.GetBytes(input));

            // Create a new Stringbuilder to collect the bytes
            // and create a string.
            StringBuilder sBuilder = new StringBuilder();

            // Loop through every second byte of the hashed data 
            // and format each one as a hexadecimal string.
            for (int i = 0; i < data.Length; i = i + 2)
            {
                // With bytes 0, 2, ..., 14 taken, the output is always 16 characters long.
                sBuilder.Append(data[i].ToString("x2"));
            }

            // Return the hexadecimal string.
            return sBuilder.ToString();
        }

        #endregion
    }
}
