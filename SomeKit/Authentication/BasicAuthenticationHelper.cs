/*
 * Encode joins the user name and password with a colon, turns the text into UTF-8 bytes and
 * returns it as Base64. Decode reverses those steps. Both a bad Base64 string and a decoded value
 * with no colon come out as ArgumentNullException.
 */
using System;
using System.Linq;
using System.Text;

namespace SomeKit.Authentication
{
    public static class BasicAuthenticationHelper
    {
        public static string Encode(string userName, string password)
        {
            return Convert.ToBase64String(System.Text.Encoding.UTF8
                                          .GetBytes(userName+":"+password));
        }

        public static void Decode(string credentials, out string userName, out string password)
        {
            byte[] bytes;
            try
            {
                bytes = Convert.FromBase64String(credentials);
            }
            catch
            {
                // The bare catch swallows any error from FromBase64String, so a malformed string
                // fails the same way a missing one does.
                throw new ArgumentNullException("Authorization", "Missing information");
            }

            // Read as UTF-8, as Encode writes it, so a non-ASCII name comes back the same.
            var usernamePassword = Encoding.UTF8.GetString(bytes);
            // Splitting into at most two parts cuts only at the first colon: "bob:a:b" gives user
            // "bob" and password "a:b", so the password may contain colons.
            var split = usernamePassword.Split(new[] { ':' }, 2);
            if (split.Length != 2)
                throw new ArgumentNullException("Authorization", "Missing information");

            userName = split[0];
            password = split[1];
        }
    }
}
