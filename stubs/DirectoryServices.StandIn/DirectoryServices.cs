// Stands in for .NET's System.DirectoryServices client types (DirectoryEntry, DirectorySearcher,
// SearchResult, property collections, DirectoryServicesCOMException) over the stand-in directory.
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Runtime.InteropServices;

namespace System.DirectoryServices
{
    public class DirectoryServicesCOMException : COMException
    {
        public DirectoryServicesCOMException(string message) : base(message) { }
    }

    public class PropertyValueCollection
    {
        private readonly object[] values;
        internal PropertyValueCollection(object[] values) { this.values = values; }
        public int Count { get { return values.Length; } }
        public object this[int index] { get { return values[index]; } }
        public object Value { get { return values.Length == 0 ? null : values.Length == 1 ? values[0] : values; } }
    }

    public class PropertyCollection
    {
        private readonly IDictionary<string, object> attributes;
        internal PropertyCollection(IDictionary<string, object> attributes) { this.attributes = attributes; }
        public bool Contains(string propertyName) { return attributes.ContainsKey(propertyName); }
        public PropertyValueCollection this[string propertyName]
        {
            get { object v; return new PropertyValueCollection(attributes.TryGetValue(propertyName, out v) ? new[] { v } : new object[0]); }
        }
    }

    /// <summary>A bind to the domain (LDAP://domain, optionally with credentials) or one user's entry.</summary>
    public class DirectoryEntry
    {
        private readonly string path, username, password;
        internal readonly DirectoryUser User;

        public DirectoryEntry(string path) : this(path, null, null) { }
        public DirectoryEntry(string path, string username, string password)
        {
            this.path = path; this.username = username; this.password = password;
        }
        internal DirectoryEntry(DirectoryUser user) { User = user; path = "LDAP://" + DirectoryData.DomainName; }

        /// <summary>
        /// Reading Properties never binds here, so a bad host or password raises nothing, and a
        /// domain entry shows no attributes; the real DirectoryEntry binds on first use and throws
        /// a COMException when that fails.
        /// </summary>
        public PropertyCollection Properties { get { return new PropertyCollection(User != null ? User.Attributes : new Dictionary<string, object>()); } }

        /// <summary>Binds as AD does on first use: the domain must answer and given credentials must be an enabled account's.</summary>
        internal void Bind()
        {
            string host = path.StartsWith("LDAP://", StringComparison.OrdinalIgnoreCase) ? path.Substring(7).Split('/')[0] : path;
            if (User == null && !DirectoryData.IsDomain(host))
                throw new DirectoryServicesCOMException("The server is not operational.");
            if (username == null) return;
            string account = username.Contains("\\") ? username.Substring(username.IndexOf('\\') + 1) : username.Split('@')[0];
            if (!DirectoryData.Users.Any(u => u.Enabled && u.Password == password && string.Equals(u.Get("sAMAccountName"), account, StringComparison.OrdinalIgnoreCase)))
                throw new DirectoryServicesCOMException("The user name or password is incorrect.");
        }
    }

    public class SearchResult
    {
        internal SearchResult(DirectoryUser user, StringCollection load)
        {
            Properties = new PropertyCollection(load.Count == 0 ? user.Attributes
                : user.Attributes.Where(a => load.Cast<string>().Contains(a.Key, StringComparer.OrdinalIgnoreCase)).ToDictionary(a => a.Key, a => a.Value, StringComparer.OrdinalIgnoreCase));
        }
        public PropertyCollection Properties { get; private set; }
    }

    public class DirectorySearcher
    {
        private readonly DirectoryEntry root;

        public DirectorySearcher() : this(new DirectoryEntry("LDAP://" + DirectoryData.DomainName)) { }
        public DirectorySearcher(DirectoryEntry searchRoot) { root = searchRoot; PropertiesToLoad = new StringCollection(); }

        public string Filter { get; set; }
        public StringCollection PropertiesToLoad { get; private set; }
        /// <summary>
        /// Stored but never used here; the real searcher pages and caches its results by these
        /// settings.
        /// </summary>
        public int PageSize { get; set; }
        public bool CacheResults { get; set; }

        public SearchResult FindOne()
        {
            string filter = Filter != null && Filter.StartsWith("(") ? Filter : "(" + Filter + ")";
            Func<DirectoryUser, bool> match = u => true;
            try { int i = 0; if (filter != "()") match = Parse(filter, ref i); }
            catch (Exception) { throw new ArgumentException("The (" + Filter + ") search filter is invalid."); }
            DirectoryUser user = Find(match).FirstOrDefault();
            return user == null ? null : new SearchResult(user, PropertiesToLoad);
        }

        internal IEnumerable<DirectoryUser> Find(Func<DirectoryUser, bool> match)
        {
            root.Bind();
            // Only user entries are searched, never the domain object, groups or other objects
            // that a real directory can return for the same filter.
            return DirectoryData.Users.Where(match).ToList();
        }

        /// <summary>Parses one LDAP filter item: (&amp;...), (|...), (!...) or (attribute=value).</summary>
        private static Func<DirectoryUser, bool> Parse(string f, ref int i)
        {
            if (f[i++] != '(') throw new FormatException();
            char op = f[i];
            if (op == '&' || op == '|' || op == '!')
            {
                i++;
                List<Func<DirectoryUser, bool>> parts = new List<Func<DirectoryUser, bool>>();
                while (f[i] == '(') parts.Add(Parse(f, ref i));
                if (f[i++] != ')' || parts.Count == 0) throw new FormatException();
                if (op == '!') return u => !parts[0](u);
                if (op == '&') return u => parts.All(p => p(u));
                return u => parts.Any(p => p(u));
            }
            int close = f.IndexOf(')', i);
            string item = f.Substring(i, close - i);
            i = close + 1;
            int eq = item.IndexOf('=');
            string attribute = item.Substring(0, eq), pattern = item.Substring(eq + 1);
            // Only equality items work: an item such as (name>=x) is read as an attribute named
            // 'name>' and matches nothing, where a real server evaluates it.
            return u => { object v; return u.Attributes.TryGetValue(attribute, out v) && DirectoryData.Matches(v, pattern, true); };
        }
    }
}
