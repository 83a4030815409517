namespace LANDETRO.Common.DirectoryElements
{
    #region namespaces
    using System;
    using System.Text;
    using System.DirectoryServices;
    using System.Diagnostics;
    using System.Linq;
    #endregion 

    /// <summary>
    /// A class containing a ser of Directory Extensions for easier navigation of the directory
    /// </summary>
    public static class DirectoryExtensions
    {
        const int UF_LOCKOUT = 0x0010;
        const int UF_PASSWORD_EXPIRED = 0x800000;
        const int UF_DONT_EXPIRE_PASSWD = 0x10000;
        const string Category = "DirectoryElements";

        #region using statement support
        /// <summary>
        /// Applies the specified method to the DirectoryEntry and destroys the result on completion. 
        /// </summary>
        /// <param name="de">The directory entry.</param>
        /// <param name="action">The action that needs to be done on the given object.</param>
        public static void UsingDirectoryEntry(this DirectoryEntry de, Action action)
        {
            // The entry is disposed even when the action throws; the action gets no argument, so
            // it must capture the entry itself.
            try
            {
                action.Invoke();
            }
            finally
            {
                de.Dispose();
            }
        }
        #endregion


        #region get properties
        /// <summary>
        /// Gets the property from the search result.
        /// </summary>
        /// <param name="entry">The Directory Entry.</param>
        /// <param name="propertyName">The property.</param>
        /// <returns>The value of the property</returns>
        public static string GetProperty(this SearchResult entry, string propertyName)
        {
            var result = String.Empty;

            // Multi-valued attributes give back only their first value; a missing or empty
            // property name yields an empty string, never null.
            if (!String.IsNullOrEmpty(propertyName) && entry.Properties[propertyName].Count > 0)
                result = (entry.Properties[propertyName][0].ToString()?? String.Empty).ToString();

            return result;
        }

        /// <summary>
        /// Gets the property from the directory entry.
        /// </summary>
        /// <param name="entry">The Directory Entry.</param>
        /// <param name="propertyName">The property.</param>
        /// <returns>The value of the property</returns>
        public static string GetProperty(this DirectoryEntry entry, string propertyName)
        {
            var result = String.Empty;

            if (!String.IsNullOrEmpty(propertyName))
                result = (entry.Properties[propertyName].Value?? String.Empty).ToString();

            return result;
        }


        /// <summary>
        /// Gets the properties from the directory entry and converts the value to the indicated type if possible.
        /// </summary>
        /// <typeparam name="T">A type for the return value</typeparam>
        /// <param name="entry">The entry.</param>
        /// <param name="propertyName">Name of the property.</param>
        /// <returns></returns>
        public static T GetProperty<T>(this DirectoryEntry entry, string propertyName)
        {
            var result = default(T);
            if (!String.IsNullOrEmpty(propertyName))
                result = (T)Convert.ChangeType(entry.Properties[propertyName].Value?? default(T), Type.GetTypeCode(typeof(T)));

            return result;
        }
        #endregion


        /// <summary>
        /// Converted from the some stored ore retrieved as a byte array from Active Directory
        /// </summary>
        /// <param name="entry">The entry.</param>
        /// <returns></returns>
        public static string ConvertedGuid(this DirectoryEntry entry)
        {
            // Throws if the entry has no objectGuid loaded. Bytes are written in stored order as
            // two lowercase hex digits each, for example bytes 0A FF give "0aff", so 16 bytes make
            // 32 characters.
            var guid = (Array)entry.Properties["objectGuid"][0];
            var hexadecimal = new StringBuilder(guid.Length);
            foreach (byte currentByte in guid)
                hexadecimal.AppendFormat("{0:x2}", currentByte);

            return hexadecimal.ToString();
        }


        /// <summary>
        /// Converted from the some stored ore retrieved as a byte array from Active Directory
        /// </summary>
        /// <param name="searchResult">The entry.</param>
        /// <returns></returns>
        public static string ConvertedGuid(this SearchResult searchResult)
        {
            // Same encoding as the DirectoryEntry overload, so GUIDs from a search and from an
            // entry compare equal.
            var guid = (Array)searchResult.Properties["objectGuid"][0];
            var hexadecimal = new StringBuilder(guid.Length);
            foreach (byte currentByte in guid)
                hexadecimal.AppendFormat("{0:x2}", currentByte);

            return hexadecimal.ToString();
        }

        /// <summary>
        /// Converts from DirectoryEntry to User
        /// </summary>
        /// <param name="entry">The entry.</param>
        /// <returns></returns>
        public static Person ConvertToUser(this DirectoryEntry entry)
        {

            Person user = null;
            try
            {
                // A null entry returns null rather than throwing.
                if (entry != null)
                {
                    user = new Person();
                    user.UserName = entry.GetProperty("name");
                    user.DisplayName = entry.GetProperty("displayName");
                    user.Mail = entry.GetProperty("mail");
                    // GetLastPwdSet gives MinValue both when pwdLastSet is 0 and when it is
                    // absent, so both cases count as must change.
                    user.PasswordMustBeChanged = GetLastPwdSet(entry).Equals(DateTime.MinValue);

                    user.ProxyAddresses = new System.Collections.Generic.List<string>();
                    if (entry.Properties["proxyAddresses"] != null)
                    {
                        foreach (var prop in entry.Properties["proxyAddresses"])
                        {
                            // Lowercased before the prefix test, so primary "SMTP:" and secondary
                            // "smtp:" addresses are both kept; five characters strip the prefix,
                            // and every stored address ends up lowercase.
                            var p = prop.ToString().ToLower();
                            if (p.StartsWith("smtp:"))
                                user.ProxyAddresses.Add(p.Substring(5));
                        }
                    }
                    const string propertyName = "msDS-User-Account-Control-Computed";
                    // This is a computed attribute that is not in the default property cache, so
                    // it has to be asked for by name before it can be read.
                    entry.RefreshCache(new string[] { propertyName });
                    // A missing value converts to 0, leaving all three flags false.
                    var flag = entry.GetProperty<int>(propertyName);
                    if ((flag & UF_LOCKOUT) == UF_LOCKOUT) user.IsLocked = true;
                    if ((flag & UF_PASSWORD_EXPIRED) == UF_PASSWORD_EXPIRED) user.IsExpired = true;
                    if ((entry.GetProperty<int>("userAccountControl") & UF_DONT_EXPIRE_PASSWD) == UF_DONT_EXPIRE_PASSWD) user.PasswordNeverExpires = true;

                    // Runs last, so a record whose objectGuid is missing throws here after the
                    // other fields are already filled.
                    user.ObjectGuid = entry.ConvertedGuid();
                }
            }

            catch (Exception e)
            {
                // Any failure is traced and then rethrown, so callers never get a half-filled
                // Person back.
                Trace.WriteLine(String.Format("ConvertToUser: Conversion failed with [{0}]", e.ToString(), Category));
                throw;
            }

            return user;
        }

       
        /// <summary>
        /// Gets the last pwd set.
        /// </summary>
        /// <param name="entry">The entry.</param>
        /// <returns></returns>
        public static DateTime GetLastPwdSet(this DirectoryEntry entry)
        {
            var result = DateTime.MinValue;
            try
            {
                // The searcher is rooted at the entry itself with base scope, so at most one
                // result comes back, carrying only pwdLastSet.
                using (DirectorySearcher searcher = new DirectorySearcher(entry, "(objectClass=*)", new string[] { "pwdLastSet" }))
                {
                    searcher.SearchScope = SearchScope.Base;
                    SearchResult sr = null;
                    using (SearchResultCollection results = searcher.FindAll())
                    {
                        if (results.Count > 0)
                            sr = results[0];
                    }


                    if (sr != null)
                    {

                        // pwdLastSet is a FILETIME count of 100 ns ticks since 1601 UTC;
                        // FromFileTime turns it into local time.
                        long rawFileTime = 0;
                        if (sr.Properties.Contains("pwdLastSet"))
                        {
                            rawFileTime = (long)sr.Properties["pwdLastSet"][0];
                            // Zero is the value the directory uses for a password that must be
                            // changed at next logon, and it is left as MinValue.
                            if (rawFileTime > 0)
                                result = DateTime.FromFileTime(rawFileTime);
                        }

                    }

                }
            }
            catch (Exception e)
            {
               // Search or cast errors are traced and rethrown rather than mapped to MinValue.
               Trace.WriteLine(String.Format("GetLastPwdSet:  Failed with [{0}]", e.ToString(), Category));
                throw;
            }

            return result;

        }
    }
}
