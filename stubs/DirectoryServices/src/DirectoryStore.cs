// Stand-in for Active Directory and ADSI. Mono's System.DirectoryServices is an LDAP client only
// (Invoke, GC: and WinNT: paths, <GUID=...> binding and AD's computed attributes do not work) and
// no Active-Directory-compatible server can be had, so this assembly is the directory: entries
// kept in one XML file (LANDETRO_DIRECTORY_FILE, else the DirectoryFile app setting, else
// directory.xml beside the program), read and written under a cross-process file lock, seeded
// from seed.xml when the file is missing. Only the members that the project calls are here.
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace System.DirectoryServices
{
    /// <summary>
    /// One stored object: its DN and its attributes.
    /// </summary>
    internal class Record
    {
        public string Dn;
        public Dictionary<string, List<object>> Attributes = new Dictionary<string, List<object>>(StringComparer.OrdinalIgnoreCase);

        public object Get(string name)
        {
            List<object> values;
            return Attributes.TryGetValue(name, out values) && values.Count > 0 ? values[0] : null;
        }

        public long GetLong(string name)
        {
            object value = Get(name);
            return value == null ? 0 : Convert.ToInt64(value);
        }

        public void Set(string name, object value)
        {
            Attributes[name] = new List<object> { value };
        }

        public bool Is(string objectClass)
        {
            List<object> values;
            return Attributes.TryGetValue("objectClass", out values) && values.Any(v => string.Equals(v as string, objectClass, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// The whole directory, as loaded from its file.
    /// </summary>
    internal class DirectoryData
    {
        public const int UF_DONT_EXPIRE_PASSWD = 0x10000;
        const int UF_LOCKOUT = 0x10;
        const int UF_PASSWORD_EXPIRED = 0x800000;

        static readonly HashSet<string> LongAttributes = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "pwdLastSet", "lockoutTime", "accountExpires" };
        static readonly HashSet<string> IntAttributes = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "userAccountControl", "badPwdCount" };
        static readonly HashSet<string> Computed = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "distinguishedName", "name", "memberOf", "objectGuid", "msDS-User-Account-Control-Computed", "unicodePwd" };

        public string NamingContext;
        public int LockoutThreshold;
        public int MaxPwdAgeDays;
        public List<Record> Records = new List<Record>();

        public static bool SameDn(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        public static string ParentOf(string dn)
        {
            for (int i = 0; i < dn.Length; i++)
            {
                if (dn[i] == '\\') i++;
                else if (dn[i] == ',') return dn.Substring(i + 1);
            }
            return null;
        }

        public static string RdnValue(string dn)
        {
            string parent = ParentOf(dn);
            string rdn = parent == null ? dn : dn.Substring(0, dn.Length - parent.Length - 1);
            return rdn.Substring(rdn.IndexOf('=') + 1);
        }

        public Record Find(string dn)
        {
            return Records.FirstOrDefault(r => SameDn(r.Dn, dn));
        }

        public Record FindByGuid(byte[] guid)
        {
            return Records.FirstOrDefault(r => (r.Get("objectGuid") as byte[] ?? new byte[0]).SequenceEqual(guid));
        }

        public IEnumerable<Record> Scope(string baseDn, SearchScope scope)
        {
            switch (scope)
            {
                case SearchScope.Base:
                    return Records.Where(r => SameDn(r.Dn, baseDn));
                case SearchScope.OneLevel:
                    return Records.Where(r => SameDn(ParentOf(r.Dn), baseDn));
                default:
                    return Records.Where(r => SameDn(r.Dn, baseDn) || r.Dn.EndsWith("," + baseDn, StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>
        /// The user account that a bind names: by name, sAMAccountName, userPrincipalName or DN,
        /// "DOMAIN\name" taken as name.
        /// </summary>
        public Record FindAccount(string user)
        {
            string name = user.Substring(user.IndexOf('\\') + 1);
            return Records.FirstOrDefault(r => r.Is("user") && (SameDn(RdnValue(r.Dn), name) || SameDn(r.Dn, user) ||
                SameDn(r.Get("sAMAccountName") as string, name) || SameDn(r.Get("userPrincipalName") as string, name)));
        }

        /// <summary>
        /// No lockout duration is kept, so an account stays locked until lockoutTime is written as
        /// 0. In AD, a lockout ends by itself after the domain's lockout duration, unless that
        /// duration is zero.
        /// </summary>
        public bool IsLocked(Record r)
        {
            return r.GetLong("lockoutTime") > 0;
        }

        /// <summary>
        /// A MaxPwdAgeDays of 0 adds no days, so every password with a nonzero pwdLastSet counts as
        /// expired at once unless the no-expiry flag is set. In AD, a maximum password age of zero
        /// means passwords never expire.
        /// </summary>
        public bool IsExpired(Record r)
        {
            long pwdLastSet = r.GetLong("pwdLastSet");
            return pwdLastSet > 0 && (r.GetLong("userAccountControl") & UF_DONT_EXPIRE_PASSWD) == 0 &&
                DateTime.FromFileTimeUtc(pwdLastSet).AddDays(MaxPwdAgeDays) < DateTime.UtcNow;
        }

        public static string HashPassword(string password)
        {
            using (SHA256 sha = SHA256.Create())
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(password ?? string.Empty)));
        }

        public void SetPassword(Record r, string password)
        {
            r.Set("unicodePwd", HashPassword(password));
            r.Set("pwdLastSet", DateTime.UtcNow.ToFileTimeUtc());
            r.Set("badPwdCount", 0);
        }

        /// <summary>
        /// Checks a bind as AD does; the error, or null when the bind succeeds. Bad passwords are
        /// counted and lock the account at the threshold.
        /// </summary>
        public Exception CheckBind(string user, string password)
        {
            Record account = FindAccount(user);
            if (account != null && IsLocked(account))
                return BindError("775");
            if (account == null || !string.Equals(account.Get("unicodePwd") as string, HashPassword(password)))
            {
                if (account != null)
                {
                    int bad = (int)account.GetLong("badPwdCount") + 1;
                    account.Set("badPwdCount", bad);
                    if (LockoutThreshold > 0 && bad >= LockoutThreshold)
                        account.Set("lockoutTime", DateTime.UtcNow.ToFileTimeUtc());
                }
                return BindError("52e");
            }
            account.Set("badPwdCount", 0);
            if (account.GetLong("pwdLastSet") == 0)
                return BindError("773");
            if (IsExpired(account))
                return BindError("532");
            return null;
        }

        static Exception BindError(string data)
        {
            return new DirectoryServicesCOMException("The user name or password is incorrect.", -2147023570,
                "80090308: LdapErr: DSID-0C09042F, comment: AcceptSecurityContext error, data " + data + ", v4563");
        }

        /// <summary>
        /// The attributes a reader sees: the stored ones with the computed ones, without the
        /// password.
        /// </summary>
        public Dictionary<string, List<object>> View(Record r)
        {
            var view = new Dictionary<string, List<object>>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in r.Attributes)
                if (!pair.Key.Equals("unicodePwd", StringComparison.OrdinalIgnoreCase))
                    view[pair.Key] = new List<object>(pair.Value);
            view["distinguishedName"] = new List<object> { r.Dn };
            view["name"] = new List<object> { RdnValue(r.Dn) };
            var memberOf = Records.Where(g => g.Attributes.ContainsKey("member") && g.Attributes["member"].Any(m => SameDn(m as string, r.Dn))).Select(g => (object)g.Dn).ToList();
            if (memberOf.Count > 0)
                view["memberOf"] = memberOf;
            if (r.Is("user"))
            {
                int computed = 0;
                if (IsLocked(r)) computed |= UF_LOCKOUT;
                if (IsExpired(r)) computed |= UF_PASSWORD_EXPIRED;
                view["msDS-User-Account-Control-Computed"] = new List<object> { computed };
            }
            return view;
        }

        public Dictionary<string, List<object>> RootDse()
        {
            return new Dictionary<string, List<object>>(StringComparer.OrdinalIgnoreCase)
            {
                { "defaultNamingContext", new List<object> { NamingContext } },
                { "rootDomainNamingContext", new List<object> { NamingContext } },
                { "namingContexts", new List<object> { NamingContext } }
            };
        }

        /// <summary>
        /// Writes changed attributes as AD takes them: pwdLastSet 0 means must change and -1 now,
        /// lockoutTime 0 unlocks; computed attributes are not written.
        /// </summary>
        public void Write(Record r, string name, List<object> values)
        {
            // Because unicodePwd is in Computed, writing it is silently dropped, and a password
            // changes only through SetPassword. AD accepts a quoted UTF-16LE unicodePwd value
            // written over an encrypted connection.
            if (Computed.Contains(name))
                return;
            if (values.Count == 0)
            {
                r.Attributes.Remove(name);
                return;
            }
            if (LongAttributes.Contains(name))
                values = values.Select(v => (object)Convert.ToInt64(v)).ToList();
            if (IntAttributes.Contains(name))
                values = values.Select(v => (object)Convert.ToInt32(v)).ToList();
            // Any number is stored for pwdLastSet, and only -1 is turned into the current time. AD
            // rejects every written pwdLastSet value except 0 and -1.
            if (name.Equals("pwdLastSet", StringComparison.OrdinalIgnoreCase) && (long)values[0] == -1)
                values = new List<object> { DateTime.UtcNow.ToFileTimeUtc() };
            if (name.Equals("lockoutTime", StringComparison.OrdinalIgnoreCase) && (long)values[0] == 0)
                r.Set("badPwdCount", 0);
            r.Attributes[name] = values;
        }

        /// <summary>
        /// Removes the entry, its subtree and every membership of them.
        /// </summary>
        public void Remove(string dn)
        {
            // The whole subtree goes at once. In AD, an ordinary delete of an entry that still has
            // children fails, unless a tree delete is asked for.
            List<Record> removed = Scope(dn, SearchScope.Subtree).ToList();
            Records.RemoveAll(removed.Contains);
            foreach (Record group in Records.Where(g => g.Attributes.ContainsKey("member")))
                group.Attributes["member"].RemoveAll(m => removed.Any(r => SameDn(r.Dn, m as string)));
        }
    }

    /// <summary>
    /// Loads and saves the directory file under a cross-process lock.
    /// </summary>
    internal static class DirectoryStore
    {
        [DllImport("libc", SetLastError = true)]
        static extern int flock(int fd, int operation);
        const int LOCK_EX = 2;

        static readonly object sync = new object();

        public static string FilePath
        {
            get
            {
                return Environment.GetEnvironmentVariable("LANDETRO_DIRECTORY_FILE") ??
                    ConfigurationManager.AppSettings["DirectoryFile"] ??
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "directory.xml");
            }
        }

        public static T Read<T>(Func<DirectoryData, T> action)
        {
            return Use(action, false);
        }

        public static T Write<T>(Func<DirectoryData, T> action)
        {
            return Use(action, true);
        }

        static T Use<T>(Func<DirectoryData, T> action, bool write)
        {
            string path = Path.GetFullPath(FilePath);
            lock (sync)
            {
                System.IO.Directory.CreateDirectory(Path.GetDirectoryName(path));
                using (FileStream lockFile = new FileStream(path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite))
                {
                    flock((int)lockFile.SafeFileHandle.DangerousGetHandle(), LOCK_EX);
                    bool exists = File.Exists(path);
                    DirectoryData data = Load(exists ? XDocument.Load(path) : XDocument.Load(typeof(DirectoryStore).Assembly.GetManifestResourceStream("seed.xml")));
                    T result = action(data);
                    if (write || !exists)
                        Save(data, path);
                    return result;
                }
            }
        }

        static DirectoryData Load(XDocument document)
        {
            XElement root = document.Root;
            DirectoryData data = new DirectoryData
            {
                NamingContext = (string)root.Attribute("namingContext"),
                LockoutThreshold = (int)root.Attribute("lockoutThreshold"),
                MaxPwdAgeDays = (int)root.Attribute("maxPwdAgeDays")
            };
            foreach (XElement entry in root.Elements("entry"))
            {
                Record record = new Record { Dn = (string)entry.Attribute("dn") };
                foreach (XElement attribute in entry.Elements("a"))
                    record.Attributes[(string)attribute.Attribute("n")] = attribute.Elements().Select(Value).ToList();
                if (record.Get("objectGuid") == null)
                    record.Set("objectGuid", Guid.NewGuid().ToByteArray());
                data.Records.Add(record);
            }
            return data;
        }

        static object Value(XElement v)
        {
            switch (v.Name.LocalName)
            {
                case "l": return long.Parse(v.Value);
                case "i": return int.Parse(v.Value);
                case "b": return Convert.FromBase64String(v.Value);
                default: return v.Value;
            }
        }

        static XElement Element(object value)
        {
            if (value is long) return new XElement("l", value);
            if (value is int) return new XElement("i", value);
            if (value is byte[]) return new XElement("b", Convert.ToBase64String((byte[])value));
            return new XElement("s", Convert.ToString(value));
        }

        static void Save(DirectoryData data, string path)
        {
            XElement root = new XElement("directory",
                new XAttribute("namingContext", data.NamingContext),
                new XAttribute("lockoutThreshold", data.LockoutThreshold),
                new XAttribute("maxPwdAgeDays", data.MaxPwdAgeDays),
                data.Records.Select(r => new XElement("entry", new XAttribute("dn", r.Dn),
                    r.Attributes.Select(a => new XElement("a", new XAttribute("n", a.Key), a.Value.Select(Element))))));
            string temp = path + ".tmp";
            new XDocument(root).Save(temp);
            File.Copy(temp, path, true);
            File.Delete(temp);
        }
    }
}
