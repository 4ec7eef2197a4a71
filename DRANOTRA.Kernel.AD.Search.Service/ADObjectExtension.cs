/*
 * Reads raw attributes of a directory account through the DirectoryEntry behind a principal. An
 * absent attribute yields an empty string rather than null. As a result, GetSipUri, which reads
 * the SIP primary address attribute, gives an empty string for accounts without one.
 */
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;

namespace DRANOTRA.Kernel.AD.Search.Service
{
    /// <summary>
    /// Extension class to get properties from AD.
    /// </summary>
    public static class ADObjectExtension
    {
        public static object GetProperty(this Principal principal, string property)
        {
            DirectoryEntry de = principal.GetUnderlyingObject() as DirectoryEntry;
            if (de.Properties.Contains(property))
                return de.Properties[property].Value;
            else
                return string.Empty;
        }

        public static string GetSipUri(this Principal principal)
        {
            return GetProperty(principal, "msRTCSIP-PrimaryUserAddress").ToString();
        }
    }
}
