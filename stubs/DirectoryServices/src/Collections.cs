// Stand-in for ADSI's collections (see DirectoryStore.cs).
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace System.DirectoryServices
{
    public class DirectoryEntries : IEnumerable
    {
        readonly DirectoryEntry parent;

        internal DirectoryEntries(DirectoryEntry parent)
        {
            this.parent = parent;
        }

        /// <summary>
        /// A new child, created by its CommitChanges.
        /// </summary>
        public DirectoryEntry Add(string name, string schemaClassName)
        {
            return new DirectoryEntry(parent, name + "," + parent.Dn, schemaClassName);
        }

        /// <summary>
        /// Removes the child and its subtree at once.
        /// </summary>
        public void Remove(DirectoryEntry entry)
        {
            parent.Bind();
            string dn = entry.Dn;
            DirectoryStore.Write(d => { d.Remove(dn); return true; });
        }

        public DirectoryEntry Find(string name)
        {
            return Find(name, null);
        }

        public DirectoryEntry Find(string name, string schemaClassName)
        {
            parent.Bind();
            AdsPath path = AdsPath.Parse(parent.Path);
            if (path.WinNT != null)
                return new DirectoryEntry(parent.Path + "/" + WinNTAdministrators.Find(path, name, schemaClassName), parent.Username, parent.Password);
            string dn = (name.Contains("=") ? name : "CN=" + name) + "," + parent.Dn;
            if (DirectoryStore.Read(d => d.Find(dn)) == null)
                throw DirectoryEntry.NoSuchObject();
            return new DirectoryEntry(parent.Prefix + dn, parent.Username, parent.Password);
        }

        public IEnumerator GetEnumerator()
        {
            parent.Bind();
            AdsPath path = AdsPath.Parse(parent.Path);
            List<string> dns = path.IsGcRoot
                ? new List<string> { DirectoryStore.Read(d => d.NamingContext) }
                : DirectoryStore.Read(d => d.Scope(parent.Dn, SearchScope.OneLevel).Select(r => r.Dn).ToList());
            string prefix = path.IsGcRoot ? "GC://" : parent.Prefix;
            return dns.Select(dn => new DirectoryEntry(prefix + dn, parent.Username, parent.Password)).ToList().GetEnumerator();
        }
    }

    public class PropertyCollection : IEnumerable
    {
        readonly Dictionary<string, PropertyValueCollection> values = new Dictionary<string, PropertyValueCollection>(StringComparer.OrdinalIgnoreCase);
        internal readonly HashSet<string> Changed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        internal PropertyCollection(Dictionary<string, List<object>> attributes)
        {
            foreach (var pair in attributes)
                values[pair.Key] = new PropertyValueCollection(this, pair.Key, pair.Value);
        }

        public PropertyValueCollection this[string propertyName]
        {
            get
            {
                PropertyValueCollection collection;
                if (!values.TryGetValue(propertyName, out collection))
                    values[propertyName] = collection = new PropertyValueCollection(this, propertyName, new List<object>());
                return collection;
            }
        }

        public bool Contains(string propertyName)
        {
            return values.ContainsKey(propertyName) && values[propertyName].Count > 0;
        }

        public ICollection PropertyNames
        {
            get { return values.Where(v => v.Value.Count > 0).Select(v => v.Key).ToList(); }
        }

        public IEnumerator GetEnumerator()
        {
            return values.Values.Where(v => v.Count > 0).ToList().GetEnumerator();
        }
    }

    public class PropertyValueCollection : IEnumerable
    {
        readonly PropertyCollection owner;
        readonly List<object> values;

        internal PropertyValueCollection(PropertyCollection owner, string propertyName, List<object> values)
        {
            this.owner = owner;
            PropertyName = propertyName;
            this.values = values;
        }

        public string PropertyName { get; private set; }

        public int Count { get { return values.Count; } }

        public object this[int index]
        {
            get { return values[index]; }
            set { values[index] = value; Changed(); }
        }

        /// <summary>
        /// Null when empty, the value when single, an array of them otherwise.
        /// </summary>
        public object Value
        {
            get { return values.Count == 0 ? null : values.Count == 1 ? values[0] : values.ToArray(); }
            set
            {
                values.Clear();
                if (value is object[])
                    values.AddRange((object[])value);
                else if (value != null)
                    values.Add(value);
                Changed();
            }
        }

        public int Add(object value)
        {
            values.Add(value);
            Changed();
            return values.Count - 1;
        }

        public bool Contains(object value)
        {
            return values.Any(v => Same(v, value));
        }

        public void Remove(object value)
        {
            values.RemoveAll(v => Same(v, value));
            Changed();
        }

        /// <summary>
        /// Values are the same when equal, strings ignoring case.
        /// </summary>
        static bool Same(object a, object b)
        {
            // Contains and Remove here compare strings without regard to case, and Remove drops
            // every matching value. The framework's PropertyValueCollection compares with Equals
            // and removes only the first match.
            return Equals(a, b) || (a is string && b is string && ((string)a).Equals((string)b, StringComparison.OrdinalIgnoreCase));
        }

        public void Clear()
        {
            values.Clear();
            Changed();
        }

        void Changed()
        {
            owner.Changed.Add(PropertyName);
        }

        public IEnumerator GetEnumerator()
        {
            return values.GetEnumerator();
        }
    }
}
