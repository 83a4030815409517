// Stand-in for ADSI's searches (see DirectoryStore.cs): LDAP filters with &, |, !, equality
// (case-insensitive), presence, wildcards and escaped values, over Base, OneLevel and Subtree scopes.
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Text;

namespace System.DirectoryServices
{
    public class DirectorySearcher : IDisposable
    {
        public DirectorySearcher()
            : this(null, null, null)
        {
        }

        public DirectorySearcher(DirectoryEntry searchRoot)
            : this(searchRoot, null, null)
        {
        }

        public DirectorySearcher(DirectoryEntry searchRoot, string filter)
            : this(searchRoot, filter, null)
        {
        }

        public DirectorySearcher(DirectoryEntry searchRoot, string filter, string[] propertiesToLoad)
        {
            SearchRoot = searchRoot;
            Filter = filter ?? "(objectClass=*)";
            SearchScope = SearchScope.Subtree;
            PropertiesToLoad = new StringCollection();
            if (propertiesToLoad != null)
                PropertiesToLoad.AddRange(propertiesToLoad);
        }

        public DirectoryEntry SearchRoot { get; set; }
        public string Filter { get; set; }
        public SearchScope SearchScope { get; set; }
        public StringCollection PropertiesToLoad { get; private set; }

        public SearchResult FindOne()
        {
            return FindAll().Cast<SearchResult>().FirstOrDefault();
        }

        /// <summary>
        /// The search ignores PropertiesToLoad and puts every stored and computed attribute in each
        /// result, and it adds no adspath property. The real DirectorySearcher loads only the
        /// listed properties, plus adspath, when the list is not empty.
        /// </summary>
        public SearchResultCollection FindAll()
        {
            DirectoryEntry root = SearchRoot ?? new DirectoryEntry("LDAP://RootDSE");
            root.Bind();
            Func<Dictionary<string, List<object>>, bool> match = LdapFilter.Parse(Filter);
            string baseDn = root.Dn;
            var found = DirectoryStore.Read(d => d.Scope(baseDn, SearchScope).Select(d.View).Where(match).ToList());
            string prefix = AdsPath.Parse(root.Path).IsGcRoot ? "GC://" : root.Prefix;
            return new SearchResultCollection(found.Select(view => new SearchResult(prefix + view["distinguishedName"][0], view, root)).ToList());
        }

        public void Dispose()
        {
        }
    }

    public class SearchResultCollection : IEnumerable, IDisposable
    {
        readonly List<SearchResult> results;

        internal SearchResultCollection(List<SearchResult> results)
        {
            this.results = results;
        }

        public int Count { get { return results.Count; } }

        public SearchResult this[int index] { get { return results[index]; } }

        public IEnumerator GetEnumerator()
        {
            return results.GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    public class SearchResult
    {
        readonly DirectoryEntry root;

        internal SearchResult(string path, Dictionary<string, List<object>> view, DirectoryEntry root)
        {
            Path = path;
            Properties = new ResultPropertyCollection(view);
            this.root = root;
        }

        public string Path { get; private set; }
        public ResultPropertyCollection Properties { get; private set; }

        /// <summary>
        /// The found entry, bound with the search root's credentials.
        /// </summary>
        public DirectoryEntry GetDirectoryEntry()
        {
            return new DirectoryEntry(Path, root.Username, root.Password);
        }
    }

    public class ResultPropertyCollection
    {
        readonly Dictionary<string, List<object>> view;

        internal ResultPropertyCollection(Dictionary<string, List<object>> view)
        {
            this.view = view;
        }

        public ResultPropertyValueCollection this[string name]
        {
            get
            {
                List<object> values;
                return new ResultPropertyValueCollection(view.TryGetValue(name, out values) ? values : new List<object>());
            }
        }

        public bool Contains(string propertyName)
        {
            return view.ContainsKey(propertyName);
        }

        public ICollection PropertyNames { get { return view.Keys.ToList(); } }
    }

    public class ResultPropertyValueCollection : IEnumerable
    {
        readonly List<object> values;

        internal ResultPropertyValueCollection(List<object> values)
        {
            this.values = values;
        }

        public int Count { get { return values.Count; } }

        public object this[int index] { get { return values[index]; } }

        public IEnumerator GetEnumerator()
        {
            return values.GetEnumerator();
        }
    }

    /// <summary>
    /// An LDAP filter as a test of an entry's attributes.
    /// </summary>
    internal static class LdapFilter
    {
        public static Func<Dictionary<string, List<object>>, bool> Parse(string filter)
        {
            filter = filter.Trim();
            if (!filter.StartsWith("("))
                filter = "(" + filter + ")";
            int position = 0;
            var test = ParseItem(filter, ref position);
            return test;
        }

        static Func<Dictionary<string, List<object>>, bool> ParseItem(string f, ref int i)
        {
            if (f[i] != '(')
                throw new ArgumentException("Bad filter: " + f);
            i++;
            char op = f[i];
            if (op == '&' || op == '|' || op == '!')
            {
                i++;
                var parts = new List<Func<Dictionary<string, List<object>>, bool>>();
                while (f[i] == '(')
                    parts.Add(ParseItem(f, ref i));
                i++;
                if (op == '&') return e => parts.All(p => p(e));
                if (op == '|') return e => parts.Any(p => p(e));
                return e => !parts[0](e);
            }
            int end = f.IndexOf(')', i);
            string item = f.Substring(i, end - i);
            i = end + 1;
            // Only "=" is split on, so a filter such as (pwdLastSet>=5) tests an attribute named
            // "pwdLastSet>" and matches nothing. Active Directory also evaluates >=, <= and ~=
            // items, which this stub does not.
            int eq = item.IndexOf('=');
            string attribute = item.Substring(0, eq);
            string raw = item.Substring(eq + 1);
            if (raw == "*")
                return e => e.ContainsKey(attribute) && e[attribute].Count > 0;
            string[] parts2 = raw.Split('*').Select(Unescape).ToArray();
            return e =>
            {
                List<object> values;
                // Values are compared as text, so a byte[] value such as objectGuid reads as
                // "System.Byte[]". An escaped binary filter on it therefore never matches here,
                // while the server matches it.
                return e.TryGetValue(attribute, out values) && values.Any(v => Matches(Convert.ToString(v), parts2));
            };
        }

        static bool Matches(string value, string[] parts)
        {
            if (parts.Length == 1)
                return value.Equals(parts[0], StringComparison.OrdinalIgnoreCase);
            if (!value.StartsWith(parts[0], StringComparison.OrdinalIgnoreCase) || !value.EndsWith(parts[parts.Length - 1], StringComparison.OrdinalIgnoreCase))
                return false;
            int at = parts[0].Length;
            for (int k = 1; k < parts.Length - 1; k++)
            {
                int found = value.IndexOf(parts[k], at, StringComparison.OrdinalIgnoreCase);
                if (found < 0) return false;
                at = found + parts[k].Length;
            }
            return at <= value.Length - parts[parts.Length - 1].Length;
        }

        static string Unescape(string s)
        {
            StringBuilder b = new StringBuilder();
            for (int k = 0; k < s.Length; k++)
            {
                if (s[k] == '\\' && k + 2 < s.Length)
                {
                    b.Append((char)Convert.ToInt32(s.Substring(k + 1, 2), 16));
                    k += 2;
                }
                else
                    b.Append(s[k]);
            }
            return b.ToString();
        }
    }
}
