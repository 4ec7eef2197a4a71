// Stands in for .NET's System.DirectoryServices.AccountManagement (PrincipalContext, UserPrincipal
// lookup and query-by-example, PrincipalSearcher) over the stand-in directory.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType { Domain }
    public enum IdentityType { SamAccountName }

    public class PrincipalContext : IDisposable
    {
        /// <summary>
        /// The context type is ignored and nothing connects to a directory, whereas the library
        /// binds to the current domain here.
        /// </summary>
        public PrincipalContext(ContextType contextType) { }
        public void Dispose() { }
    }

    public abstract class Principal : IDisposable
    {
        internal DirectoryEntry Entry;
        public string SamAccountName { get; set; }
        public string DisplayName { get; set; }
        public object GetUnderlyingObject() { return Entry; }
        public void Dispose() { }
    }

    public class UserPrincipal : Principal
    {
        public UserPrincipal(PrincipalContext context) { }

        internal UserPrincipal(DirectoryUser user)
        {
            Entry = new DirectoryEntry(user);
            SamAccountName = user.Get("sAMAccountName");
            DisplayName = user.Get("displayName");
            GivenName = user.Get("givenName");
            Surname = user.Get("sn");
            Enabled = user.Enabled;
        }

        public string GivenName { get; set; }
        public string Surname { get; set; }
        public bool? Enabled { get; set; }

        /// <summary>
        /// Unlike the library, which throws MultipleMatchesException when several accounts match,
        /// this stub returns the first match; the context and identity type are ignored.
        /// </summary>
        public static UserPrincipal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue)
        {
            DirectoryUser user = new DirectorySearcher().Find(u => string.Equals(u.Get("sAMAccountName"), identityValue, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
            return user == null ? null : new UserPrincipal(user);
        }

        /// <summary>Query by example: every property set on this principal must match ('*' is a wildcard).</summary>
        internal bool IsMatchedBy(DirectoryUser u)
        {
            return (SamAccountName == null || DirectoryData.Matches(u.Get("sAMAccountName"), SamAccountName, false))
                && (DisplayName == null || DirectoryData.Matches(u.Get("displayName"), DisplayName, false))
                && (GivenName == null || DirectoryData.Matches(u.Get("givenName"), GivenName, false))
                && (Surname == null || DirectoryData.Matches(u.Get("sn"), Surname, false))
                && (Enabled == null || Enabled == u.Enabled);
        }
    }

    public class PrincipalSearchResult<T> : IEnumerable<T>, IDisposable
    {
        public void Dispose() { }
        private readonly List<T> items;
        internal PrincipalSearchResult(IEnumerable<T> items) { this.items = items.ToList(); }
        public IEnumerator<T> GetEnumerator() { return items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class PrincipalSearcher : IDisposable
    {
        public void Dispose() { }
        private readonly DirectorySearcher searcher = new DirectorySearcher();
        public Principal QueryFilter { get; set; }
        public object GetUnderlyingSearcher() { return searcher; }

        public PrincipalSearchResult<Principal> FindAll()
        {
            UserPrincipal example = (UserPrincipal)QueryFilter;
            return new PrincipalSearchResult<Principal>(searcher.Find(example.IsMatchedBy).Select(u => (Principal)new UserPrincipal(u)));
        }
    }
}
