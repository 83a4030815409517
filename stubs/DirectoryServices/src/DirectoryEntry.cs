// Stand-in for ADSI's DirectoryEntry (see DirectoryStore.cs).
using System.Collections;
using System.ComponentModel;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace System.DirectoryServices
{
    [Flags]
    public enum AuthenticationTypes
    {
        None = 0,
        Secure = 1,
        Encryption = 2,
        SecureSocketsLayer = 2,
        ReadonlyServer = 4,
        Anonymous = 16,
        FastBind = 32,
        Signing = 64,
        Sealing = 128,
        Delegation = 256,
        ServerBind = 512
    }

    public enum SearchScope
    {
        Base,
        OneLevel,
        Subtree
    }

    [Serializable]
    public class DirectoryServicesCOMException : COMException
    {
        public DirectoryServicesCOMException(string message, int errorCode, string extendedErrorMessage)
            : base(message, errorCode)
        {
            ExtendedErrorMessage = extendedErrorMessage;
        }

        public string ExtendedErrorMessage { get; private set; }
    }

    /// <summary>
    /// A parsed ADsPath: LDAP://host:port/DN, LDAP://host:port/&lt;GUID=hex&gt;, .../RootDSE,
    /// GC:, GC://..., WinNT://MACHINE[/name].
    /// </summary>
    internal class AdsPath
    {
        public string Provider;
        public string Server;
        public string Dn;
        public byte[] Guid;
        public bool IsRootDse;
        public bool IsGcRoot;
        public string[] WinNT;

        public string Prefix
        {
            get { return Provider + "://" + (Server != null ? Server + "/" : string.Empty); }
        }

        public static AdsPath Parse(string path)
        {
            AdsPath p = new AdsPath();
            int colon = path.IndexOf(':');
            p.Provider = colon < 0 ? "LDAP" : path.Substring(0, colon);
            string rest = colon < 0 ? path : path.Substring(colon + 1);
            if (rest.StartsWith("//"))
                rest = rest.Substring(2);
            if (p.Provider.Equals("WinNT", StringComparison.OrdinalIgnoreCase))
            {
                p.WinNT = rest.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                return p;
            }
            if (rest.Length == 0 && p.Provider.Equals("GC", StringComparison.OrdinalIgnoreCase))
            {
                p.IsGcRoot = true;
                return p;
            }
            int slash = rest.IndexOf('/');
            if (slash >= 0)
            {
                p.Server = rest.Substring(0, slash);
                rest = rest.Substring(slash + 1);
            }
            else if (!rest.Contains("=") && !rest.StartsWith("<") && !rest.Equals("RootDSE", StringComparison.OrdinalIgnoreCase))
            {
                p.Server = rest;
                rest = string.Empty;
            }
            if (rest.Equals("RootDSE", StringComparison.OrdinalIgnoreCase))
                p.IsRootDse = true;
            else if (rest.StartsWith("<GUID=", StringComparison.OrdinalIgnoreCase))
            {
                string hex = rest.Substring(6).TrimEnd('>');
                p.Guid = Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
            }
            else
                p.Dn = rest;
            return p;
        }
    }

    public class DirectoryEntry : Component
    {
        readonly AdsPath adsPath;
        string path;
        readonly string username;
        readonly string password;
        readonly AuthenticationTypes authenticationType;
        string dn;
        bool bound;
        PropertyCollection properties;
        string newSchemaClassName;

        public DirectoryEntry(string path)
            : this(path, null, null, AuthenticationTypes.Secure)
        {
        }

        public DirectoryEntry(string path, string username, string password)
            : this(path, username, password, AuthenticationTypes.Secure)
        {
        }

        public DirectoryEntry(string path, string username, string password, AuthenticationTypes authenticationType)
        {
            this.path = path;
            this.username = username;
            this.password = password;
            this.authenticationType = authenticationType;
            adsPath = AdsPath.Parse(path);
            dn = adsPath.Dn;
        }

        /// <summary>
        /// Wraps an object that Invoke returned, such as a member of a WinNT group.
        /// </summary>
        public DirectoryEntry(object adsObject)
            : this(((DirectoryEntry)adsObject).Path, ((DirectoryEntry)adsObject).username, ((DirectoryEntry)adsObject).password)
        {
        }

        internal DirectoryEntry(DirectoryEntry parent, string dn, string newSchemaClassName)
            : this(parent.adsPath.Prefix + dn, parent.username, parent.password, parent.authenticationType)
        {
            this.newSchemaClassName = newSchemaClassName;
            bound = parent.bound;
        }

        public string Path { get { return path; } }

        internal string Dn
        {
            get
            {
                if (dn == null && adsPath.Guid != null)
                {
                    Record record = DirectoryStore.Read(d => d.FindByGuid(adsPath.Guid));
                    if (record == null)
                        throw NoSuchObject();
                    dn = record.Dn;
                }
                if (string.IsNullOrEmpty(dn) && !adsPath.IsRootDse && !adsPath.IsGcRoot && adsPath.WinNT == null)
                    dn = DirectoryStore.Read(d => d.NamingContext);
                return dn;
            }
        }

        internal string Prefix { get { return adsPath.Prefix; } }
        internal string Username { get { return username; } }
        internal string Password { get { return password; } }
        internal bool IsNew { get { return newSchemaClassName != null; } }

        public string Name
        {
            get
            {
                if (adsPath.WinNT != null)
                    return adsPath.WinNT.Last();
                if (adsPath.IsRootDse || adsPath.IsGcRoot)
                    return adsPath.IsRootDse ? "RootDSE" : "GC:";
                string parent = DirectoryData.ParentOf(Dn);
                return parent == null ? Dn : Dn.Substring(0, Dn.Length - parent.Length - 1);
            }
        }

        public string SchemaClassName
        {
            get
            {
                // In this stub, any two-part WinNT path other than the Administrators group is
                // reported as a User without any lookup, and a one-part path is always a Computer.
                if (adsPath.WinNT != null)
                    return adsPath.WinNT.Length == 1 ? "Computer" : WinNTAdministrators.Contains(adsPath.WinNT) ? "Group" : "User";
                if (IsNew)
                    return newSchemaClassName;
                object[] classes = Properties["objectClass"].Cast<object>().ToArray();
                return classes.Length > 0 ? classes.Last().ToString() : string.Empty;
            }
        }

        public DirectoryEntry Parent
        {
            get { return new DirectoryEntry(adsPath.Prefix + DirectoryData.ParentOf(Dn), username, password, authenticationType); }
        }

        public DirectoryEntries Children
        {
            get { return new DirectoryEntries(this); }
        }

        public Guid Guid
        {
            get
            {
                Bind();
                if (adsPath.IsRootDse || adsPath.IsGcRoot || adsPath.WinNT != null)
                    return Guid.Empty;
                return new Guid((byte[])Properties["objectGuid"].Value);
            }
        }

        public PropertyCollection Properties
        {
            get
            {
                if (properties == null)
                {
                    if (IsNew)
                        properties = new PropertyCollection(new Dictionary<string, List<object>>());
                    else
                        RefreshCache();
                }
                return properties;
            }
        }

        /// <summary>
        /// Binds (checking the credentials once) and loads the entry's attributes.
        /// </summary>
        public void RefreshCache()
        {
            Bind();
            if (adsPath.WinNT != null || adsPath.IsGcRoot)
                properties = new PropertyCollection(new Dictionary<string, List<object>>());
            else if (adsPath.IsRootDse)
                properties = new PropertyCollection(DirectoryStore.Read(d => d.RootDse()));
            else
            {
                string entryDn = Dn;
                var view = DirectoryStore.Read(d => { Record r = d.Find(entryDn); return r == null ? null : d.View(r); });
                if (view == null)
                    throw NoSuchObject();
                properties = new PropertyCollection(view);
            }
        }

        /// <summary>
        /// The names are ignored and every attribute is reloaded, whereas the framework loads only
        /// the named properties into the cache.
        /// </summary>
        public void RefreshCache(string[] propertyNames)
        {
            RefreshCache();
        }

        internal void Bind()
        {
            if (bound)
                return;
            if (username != null)
            {
                Exception failure = DirectoryStore.Write(d => d.CheckBind(username, password));
                if (failure != null)
                    throw failure;
            }
            bound = true;
        }

        /// <summary>
        /// Creates a new entry, or writes the changed attributes of an existing one.
        /// </summary>
        public void CommitChanges()
        {
            Bind();
            if (properties == null && !IsNew)
                return;
            string entryDn = Dn;
            PropertyCollection changes = Properties;
            string schemaClassName = newSchemaClassName;
            DirectoryStore.Write(d =>
            {
                Record record = d.Find(entryDn);
                if (schemaClassName != null)
                {
                    if (record != null)
                        throw AlreadyExists();
                    if (d.Find(DirectoryData.ParentOf(entryDn)) == null)
                        throw NoSuchObject();
                    record = new Record { Dn = entryDn };
                    bool user = schemaClassName.Equals("user", StringComparison.OrdinalIgnoreCase);
                    record.Attributes["objectClass"] = (user ? new object[] { "top", "person", "organizationalPerson", "user" } : new object[] { "top", schemaClassName }).ToList();
                    record.Set("objectCategory", user ? "person" : schemaClassName);
                    record.Set("objectGuid", Guid.NewGuid().ToByteArray());
                    if (user)
                        record.Set("pwdLastSet", 0L);
                    d.Records.Add(record);
                }
                else if (record == null)
                    throw NoSuchObject();
                foreach (string name in changes.Changed)
                    d.Write(record, name, changes[name].Cast<object>().ToList());
                return true;
            });
            newSchemaClassName = null;
            properties = null;
        }

        /// <summary>
        /// Gives the entry a new RDN ("CN=name"); it keeps its GUID, its subtree and its
        /// memberships.
        /// </summary>
        public void Rename(string newName)
        {
            Bind();
            string oldDn = Dn;
            string parent = DirectoryData.ParentOf(oldDn);
            string newDn = newName + (parent == null ? string.Empty : "," + parent);
            DirectoryStore.Write(d =>
            {
                if (d.Find(newDn) != null)
                    throw AlreadyExists();
                foreach (Record r in d.Scope(oldDn, SearchScope.Subtree).ToList())
                    r.Dn = r.Dn.Substring(0, r.Dn.Length - oldDn.Length) + newDn;
                foreach (List<object> members in d.Records.Where(g => g.Attributes.ContainsKey("member")).Select(g => g.Attributes["member"]))
                    for (int i = 0; i < members.Count; i++)
                        if (DirectoryData.SameDn(members[i] as string, oldDn))
                            members[i] = newDn;
                return true;
            });
            dn = newDn;
            if (adsPath.Dn != null)
            {
                adsPath.Dn = newDn;
                path = adsPath.Prefix + newDn;
            }
            properties = null;
        }

        /// <summary>
        /// The ADSI methods the project calls: SetPassword, ChangePassword, SetOption, and members
        /// of a WinNT group.
        /// </summary>
        public object Invoke(string methodName, params object[] args)
        {
            Bind();
            switch (methodName.ToLowerInvariant())
            {
                // SetOption is accepted and its arguments are ignored here, whereas ADSI applies
                // the option to the object.
                case "setoption":
                    return null;
                case "members":
                    return WinNTAdministrators.Members(adsPath).Select(name => new DirectoryEntry(adsPath.Prefix + string.Join("/", adsPath.WinNT[0], name))).ToList();
                case "setpassword":
                case "changepassword":
                    string entryDn = Dn;
                    bool changed = DirectoryStore.Write(d =>
                    {
                        Record record = d.Find(entryDn);
                        if (record == null)
                            throw NoSuchObject();
                        if (args.Length == 2 && !string.Equals(record.Get("unicodePwd") as string, DirectoryData.HashPassword((string)args[0])))
                            return false;
                        d.SetPassword(record, (string)args[args.Length - 1]);
                        return true;
                    });
                    if (!changed)
                        throw new TargetInvocationException(new DirectoryServicesCOMException("The specified network password is not correct.", -2147024810, "0000052D: Constraint violation, data 0"));
                    properties = null;
                    return null;
                // Any method name other than the four handled above throws NotSupportedException
                // in this stub. The framework passes the name to the ADSI object through late
                // binding.
                default:
                    throw new NotSupportedException(methodName);
            }
        }

        static DirectoryServicesCOMException AlreadyExists()
        {
            return new DirectoryServicesCOMException("The object already exists.", -2147019886, "00000524: UpdErr: DSID-031A11E2, problem 6005 (ENTRY_EXISTS), data 0");
        }

        internal static DirectoryServicesCOMException NoSuchObject()
        {
            return new DirectoryServicesCOMException("There is no such object on the server.", -2147016656, "0000208D: NameErr: DSID-03100241, problem 2001 (NO_OBJECT), data 0");
        }
    }

    /// <summary>
    /// The WinNT provider's view of this machine: its local Administrators group, whose member
    /// is the superuser, as Mono's WindowsPrincipal treats it.
    /// </summary>
    internal static class WinNTAdministrators
    {
        const string GroupName = "Administrators";

        public static bool Contains(string[] winNT)
        {
            return winNT.Length == 2 && winNT[1].Equals(GroupName, StringComparison.OrdinalIgnoreCase);
        }

        public static IEnumerable<string> Members(AdsPath group)
        {
            if (group.WinNT == null || !Contains(group.WinNT))
                throw new NotSupportedException("members");
            // The group reports a single member: the first account with user id 0 in /etc/passwd,
            // or root if none is found. ADSI, by contrast, lists the group's real members.
            string superuser = File.Exists("/etc/passwd") ? File.ReadLines("/etc/passwd").Select(l => l.Split(':')).Where(f => f.Length > 2 && f[2] == "0").Select(f => f[0]).FirstOrDefault() : null;
            return new[] { superuser ?? "root" };
        }

        public static string Find(AdsPath machine, string name, string schemaClassName)
        {
            // Only the Administrators group under a bare machine path can be found, and any other
            // name or class throws. The real WinNT provider finds every local user and group.
            if (machine.WinNT == null || machine.WinNT.Length != 1 || !name.Equals(GroupName, StringComparison.OrdinalIgnoreCase) ||
                (schemaClassName != null && !schemaClassName.Equals("group", StringComparison.OrdinalIgnoreCase)))
                throw new COMException("The group name could not be found.", -2147022676);
            return GroupName;
        }
    }
}
