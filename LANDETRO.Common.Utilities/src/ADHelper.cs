/*
 * Creates and queries Active Directory objects (OUs, groups and users), manages group membership,
 * deletes subtrees and changes user passwords through System.DirectoryServices. Instance methods
 * work from the LDAP path held in ldapPath, or from a path passed to them. Static methods bind to
 * a URL the caller supplies. Every failure is logged through Logger under CAT and then rethrown.
 * The exception is an existing object during creation: CreateObject and AddUser report it as a
 * success.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.DirectoryServices;

namespace LANDETRO.Common.Utilities
{
    /// <summary>
    /// ADHelper: allows data access in AD using LDAP APIs.
    /// </summary>
    public class ADHelper : IDirectoryHelper
    {
        /// <summary>
        /// Category passed to Logger with every message this class writes.
        /// </summary>
        const string CAT = "ADHelper";
        /// <summary>
        /// Option identifier that ResetPassword passes to the ADSI SetOption call together with the
        /// port number.
        /// </summary>
        const long ADS_OPTION_PORTNUMBER = 6;
        /// <summary>
        /// Base path used by GetDefaultNamingContext, the four-argument CreateObject,
        /// DeleteObject's final commit and IsGroupMember's search; LdapPath can replace it at any
        /// time.
        /// </summary>
        private string ldapPath;
        /// <summary>
        /// Creates a helper bound to the given LDAP path.
        /// </summary>
        public ADHelper(string ldapUrl)
        {
            ldapPath = ldapUrl;
        }

        /// <summary>
        /// The LDAP path used by all methods in this helper.
        /// </summary>
        public string LdapPath
        {
            get
            {
                return ldapPath;
            }
            set
            {
                ldapPath = value;
            }
        }

        #region ADHelper

        /// <summary>
        /// Gets the Default Naming Context from AD
        /// </summary>
        /// <returns></returns>
        public String GetDefaultNamingContext()
        {
            try
            {
                using (DirectoryEntry entry = new DirectoryEntry(ldapPath + "/RootDSE"))
                {
                    return entry.Properties["defaultNamingContext"].Value.ToString();
                }
            }
            catch (Exception e)
            {
                Logger.Error("GetDefaultNamingContext: {0}", CAT, e.ToString());
                throw;
            }

        }

        /// <summary>
        /// Creates a Directory Object (a hierarchy element)
        /// </summary>
        /// <param name="name">Name of the object</param>
        /// <param name="description">Description</param>
        /// <param name="schemaClassName">The object type to create (user, group, OU)</param>
        /// <returns></returns>
        public bool CreateObject(string name, string description, string schemaClassName, string displayName)
        {
            // Uses the helper's own base path as the parent container.
            return CreateObject(name, description, ldapPath, schemaClassName, displayName);
        }

        /// <summary>
        /// Create a Directory Object (a hierarchy element)
        /// </summary>
        /// <param name="name">Name of the element</param>
        /// <param name="description">Description</param>
        /// <param name="ldapPath">Path where to add</param>
        /// <param name="schemaClassName">The object type to create (user, group, OU)</param>
        /// <returns></returns>
        public bool CreateObject(string name, string description, string ldapPath, string schemaClassName, string displayName)
        {
            bool bCreated = false;
            try
            {
                // The parameter hides the field, so this.ldapPath is the fallback when a null path
                // is passed.
                using (DirectoryEntry parent = new DirectoryEntry(ldapPath ?? this.ldapPath))
                {
                    // Loading the parent's properties now makes a bad path or bind fail here,
                    // before a child is built.
                    parent.RefreshCache();
                    string objectType = string.Empty;
                    // The class name is matched case-insensitively to an RDN prefix; any class
                    // other than organizationalunit or group, such as "user", returns false and
                    // creates nothing.
                    switch (schemaClassName.ToLowerInvariant())
                    {
                        case "organizationalunit":
                            objectType = "OU";
                            break;
                        case "group":
                            objectType = "CN";
                            break;
                        default:
                            return false;
                    }

                    // For example, name "Sales" with class "group" becomes the child "CN=Sales".
                    using (DirectoryEntry newChild = parent.Children.Add(
                        string.Format("{0}={1}", objectType, name),
                        schemaClassName))
                    {
                        // Only groups receive sAMAccountName and displayName; an OU gets just the
                        // description.
                        if (schemaClassName.ToLowerInvariant().Equals("group"))
                        {
                            newChild.Properties["sAMAccountName"].Value = name;
                            newChild.Properties["displayName"].Value = displayName;
                        }
                        newChild.Properties["description"].Add(description);
                        // Nothing exists in the directory until this commit, so the already-exists
                        // error is raised here.
                        newChild.CommitChanges();
                        bCreated = true;
                    }
                }
            }
            catch (DirectoryServicesCOMException ex)
            {
                if (ex.ErrorCode == -2147019886)// object already exists
                {
                    Logger.Warn("CreateObject: Object already exists.",
                        CAT);
                    // Repeated calls for the same object therefore return true instead of failing.
                    bCreated = true;
                }
                else
                {
                    // Other directory errors are rethrown. Exceptions that are not
                    // DirectoryServicesCOMException pass through without being logged here.
                    Logger.Error("CreateObject: Could not create object: {0}", CAT, ex.ToString());
                    throw;
                }
            }

            return bCreated;
        }

        /// <summary>
        /// Adds a new user
        /// </summary>
        /// <param name="userName">Name of the user</param>
        /// <param name="upn">Fully qualified name of the user (e.g. user@domain.com)</param>
        /// <param name="password">initial password</param>
        /// <param name="ldapPath">Where to add the user</param>
        /// <returns></returns>
        public bool AddUser(string userName, string upn, string password, string ldapPath, out bool alreadyExisted)
        {
            // Keeps the default where the user need not change the password at first logon.
            return AddUser(userName, upn, password, ldapPath, false, out alreadyExisted);
        }

        public bool AddUser(string userName, string upn, string password, string ldapPath, bool mustChangePwOnLogon, out bool alreadyExisted)
        {
            alreadyExisted = false;
            try
            {
                // Unlike CreateObject, there is no fallback to the helper's base path, so ldapPath
                // must be given.
                using (DirectoryEntry ou = new DirectoryEntry(ldapPath))
                {
                    using (DirectoryEntry user = ou.Children.Add(string.Format("CN={0}", userName), "user"))
                    {
                        // The account name is cut to its first 20 characters, so a 25-character
                        // userName keeps only 20 here; CN and displayName keep the full name.
                        user.Properties["sAMAccountName"].Value = userName.Length > 20 ? userName.Substring(0, 20) : userName;
                        user.Properties["userPrincipalName"].Value = upn;
                        user.Properties["displayName"].Value = userName;
                        // The first commit creates the account. The password and account flags are
                        // set only after the object exists.
                        user.CommitChanges();
                        user.Invoke("SetPassword", new object[] { password });
                        // pwdLastSet is written only when mustChangePwOnLogon is true, and only
                        // before the second commit.
                        if (mustChangePwOnLogon)
                            user.Properties["pwdLastSet"].Value = 0;
                        // userAccountControl is overwritten with this fixed value whatever it held
                        // before.
                        user.Properties["userAccountControl"].Value = 512;
                        user.CommitChanges();
                        ou.CommitChanges();
                        return true;
                    }
                }
            }
            catch (DirectoryServicesCOMException ex)
            {
                // The error code is the same one CreateObject treats as an existing object. It is
                // raised by the first commit, so an existing account keeps its password and flags,
                // and the caller learns of it only through alreadyExisted.
                if (ex.ErrorCode == -2147019886)
                {
                    alreadyExisted = true;
                    Logger.Warn("AddUser: Object already exists.",
                        CAT);
                    return true;
                }
                else
                {
                    Logger.Error("AddUser: {0}", CAT, ex.ToString());
                    throw;
                }
            }
        }

        /// <summary>
        /// Add an entry to a group
        /// </summary>
        /// <param name="groupPath">Path to group</param>
        /// <param name="dn">dn to add</param>
        /// <returns></returns>
        public bool AddMemberToGroup(string groupPath, string dn)
        {
            try
            {
                using (DirectoryEntry group = new DirectoryEntry(groupPath))
                {
                    // One DN is appended to the multi-valued member attribute per call. Failures
                    // are rethrown, so the method either returns true or throws.
                    group.Properties["member"].Add(dn);
                    group.CommitChanges();
                    return true;
                }
            }
            catch (Exception e)
            {
                Logger.Error("AddMemberToGroup: Could not add member to group: {0}", CAT, e.ToString());
                throw;
            }
        }

        /// <summary>
        /// Gets the GUID of a DirectoryEntry object
        /// </summary>
        /// <param name="ldapPath">The LDAP path to deal with</param>
        /// <returns></returns>
        public Guid GetObjectGuid(string ldapPath)
        {
            try
            {
                using (DirectoryEntry child = new DirectoryEntry(ldapPath))
                {
                    // Reading Guid binds the entry, so an invalid path fails here and is logged
                    // and rethrown.
                    return child.Guid;
                }
            }
            catch (Exception e)
            {
                Logger.Error("GetObjectGuid: {0}", CAT, e.ToString());
                throw;
            }
        }

        public bool DeleteObject(string ldapPath)
        {
            try
            {
                // The parent is bound at the helper's base path and is used only for the final
                // CommitChanges.
                using (DirectoryEntry parent = new DirectoryEntry(this.ldapPath))
                {
                    using (DirectoryEntry child = new DirectoryEntry(ldapPath))
                    {
                        // Depth-first pass: each child's subtree is deleted by a recursive call,
                        // which detaches that child from its own parent before returning.
                        foreach (DirectoryEntry grandChild in child.Children)
                        {
                            DeleteObject(grandChild.Path);
                            grandChild.Dispose();
                        }

                        // A second pass removes any children still listed in the collection.
                        DirectoryEntries entries = child.Children;
                        foreach (DirectoryEntry entry in entries)
                        {
                            child.Children.Remove(entry);
                            entry.Dispose();
                        }

                        // The entry is removed through its own parent; the Parent entry this
                        // returns is disposed after use.
                        using (DirectoryEntry childParent = child.Parent)
                            childParent.Children.Remove(child);
                        parent.CommitChanges();
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error("DeleteObject: {0}", CAT, e.ToString());
                throw;
            }
        }

        /// <summary>
        /// Checks if a specified element is a member of a Group
        /// </summary>
        /// <param name="groupPath">Group path to check against</param>
        /// <param name="dn">DN of the element</param>
        /// <returns></returns>
        public bool IsGroupMember(string groupPath, string dn)
        {
            try
            {
                // The search starts at the helper's base path, not at groupPath; groupPath is used
                // only in the match below.
                using (DirectoryEntry group = new DirectoryEntry(ldapPath))
                {
                    using (DirectorySearcher searcher = new DirectorySearcher(group))
                    {
                        // The DN is escaped so that parentheses, asterisks and backslashes in it
                        // match literally.
                        searcher.Filter = "(distinguishedName=" + EscapeLdapFilterValue(dn) + ")";
                        SearchResult res = searcher.FindOne();
                        if (res != null)
                        {
                            // Only the values listed in the entry's memberOf attribute are
                            // compared.
                            foreach (string g in res.Properties["memberOf"])
                            {
                                if (groupPath.Contains(g))
                                    return true;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error("IsGroupMember: {0}", CAT, e.ToString());
                throw;
            }
            // Reached when the DN is not found or none of its memberOf values occurs in groupPath.
            return false;
        }
        #endregion //ADHelper

        #region Static Methods

        public static string RetrieveLDAPErrorCodeFromMessage(string extendedErrorMessage)
        {
            // Adding 4 skips the word "data"; in "x data 123, y" the code is taken up to the next
            // comma and trimmed to "123".
            int index = extendedErrorMessage.IndexOf("data") + 4;
            int end = extendedErrorMessage.IndexOf(",", index);

            string errorCode = extendedErrorMessage.Substring(index, end - index);
            return errorCode.Trim();
        }

        public static void ResetPassword(string user, string oldPassword, string newPassword, int portNumber, string bindingUrl)
        {
            try
            {
                // SearchUser hands back an entry that the caller owns, and it is disposed here.
                using (DirectoryEntry dirEntry = SearchUser(user, bindingUrl))
                {
                    dirEntry.RefreshCache();
                    // The port is applied to the entry before ChangePassword, which needs the old
                    // password as well as the new one.
                    dirEntry.Invoke("SetOption", new object[] { ADS_OPTION_PORTNUMBER, portNumber });
                    dirEntry.Invoke("ChangePassword", new object[] { oldPassword, newPassword });
                }
            }
            catch (Exception ex)
            {
                Logger.Error("SetPassword failed with {0}", CAT, ex.ToString());
                throw;
            }
        }

        public static DirectoryEntry SearchUser(string name, string bindingUrl)
        {              
            DirectoryEntry entryFound = null;
            string filter;
            // A name containing '@' is looked up as a user principal name; any other name is
            // looked up as a sAMAccountName.
            if (name.Contains('@'))
            {
                filter = string.Format("(userPrincipalName={0})", EscapeLdapFilterValue(name));
            }
            else
            {
                filter = string.Format("(samAccountName={0})", EscapeLdapFilterValue(name));
            }
                      
            // With null user name and password and Secure authentication, the bind uses the
            // identity of the running process.
            using(DirectoryEntry entry = new DirectoryEntry(bindingUrl, null, null, AuthenticationTypes.Secure))
            {
                entry.RefreshCache();
                using(DirectorySearcher mySearcher = new DirectorySearcher(entry))
                {
                    // The lookup is limited to objects that are both of class user and of category
                    // person.
                    mySearcher.Filter = string.Format("(&(objectClass=user)(objectCategory=person){0})", filter);
                    mySearcher.SearchScope = SearchScope.Subtree;
                    using (SearchResultCollection results = mySearcher.FindAll())
                    {

                        // Zero matches and several matches both give null. The caller must check
                        // for null and dispose a non-null result.
                        if (results.Count == 1)
                        {
                            entryFound = results[0].GetDirectoryEntry();
                        }
                    
                    }
                }
                }
              
            return entryFound;
        }

        public static int GetPortFromLDAPUrl(string ldapUrl)
        {
            int indexPort = ldapUrl.IndexOf(':', 7) + 1;
            int indexTerminationPort = ldapUrl.IndexOf('/', indexPort) == -1 ? ldapUrl.Length : ldapUrl.IndexOf('/', indexPort);

            int portNumber;             
            if (!int.TryParse(ldapUrl.Substring(indexPort, indexTerminationPort - indexPort), out portNumber))
                portNumber = 389;      
            return portNumber;
        }

        private static string EscapeLdapFilterValue(string value)
        {
            // A null value is returned as null.
            if (value == null)
                return value;

            // Each of the five filter metacharacters becomes a backslash and two hex digits, so
            // "a*b" becomes "a\2ab".
            StringBuilder escaped = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                switch (c)
                {
                    case '\\':
                        escaped.Append("\\5c");
                        break;
                    case '*':
                        escaped.Append("\\2a");
                        break;
                    case '(':
                        escaped.Append("\\28");
                        break;
                    case ')':
                        escaped.Append("\\29");
                        break;
                    case '\0':
                        escaped.Append("\\00");
                        break;
                    default:
                        escaped.Append(c);
                        break;
                }
            }
            return escaped.ToString();
        }

        #endregion //Static Methods
    }
}
