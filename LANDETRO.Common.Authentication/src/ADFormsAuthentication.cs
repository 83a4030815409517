namespace LANDETRO.Common.Authentication
{
    using System;
    using System.Diagnostics;
    using System.DirectoryServices;
    using System.Linq;
    using System.Text;
    using LANDETRO.Common.DirectoryElements;
    using LANDETRO.Common.WCF.Base;

    /// <summary>
    /// Authenticate user against the directory (Global Catalog).
    /// </summary>
    public class ADFormsAuthentication : IDirectoryAuthentication
    {
        #region Constants

        private static string Category = "ADAuthentication";

        #endregion Constants

        /// <summary>
        /// Validate user credentials against the Global Catalog.
        /// Throws if the credentials are not correct.
        /// </summary>
        /// <param name="user">The user.</param>
        /// <param name="password">The password.</param>
        public void Authenticate(string user, string password)
        {
            // The bind is lazy: constructing the entry does not contact the directory, so only the
            // RefreshCache below sends the credentials and throws when they are rejected.
            using (var entry = new DirectoryEntry("GC://RootDSE", user, password, AuthenticationTypes.Secure | AuthenticationTypes.Sealing))
            {
                //Eat the result. Do not need to have refresh the cache, enough to raise an exception so that the user doesn't have access. it's important, otherwise a guest user have all the right
                entry.RefreshCache();
            }
        }

        /// <summary>
        /// Resolves the user using Global Catalog.
        /// </summary>
        /// <param name="name">The requestor with  domain layout =&gt; DOMAIN\Name, deprecated for now.</param>
        /// <returns></returns>
        /// <exception cref="System.ApplicationException"></exception>
        public Person ResolveUser(string name)
        {
            Person user = null;

            // A name without a backslash is rejected before any directory call is made.
            int index = name.IndexOf('\\');
            if (index < 0)
            {
                Trace.WriteLine("ResolveUser: username is invalid ( missing \\ )", Category);
                throw new ApplicationException("username is invalid");
            }

            // Only the part after the first backslash is searched; the domain part is dropped, so
            // "DOMAIN\name" and "OTHER\name" resolve the same way.
            var userName = name.Substring(index + 1);

            try
            {
                using (DirectoryEntry gcRoot = GetRootDirectory())
                {
                    // Binds the root before searching so a bind failure surfaces here and is
                    // logged by the catch below.
                    gcRoot.RefreshCache();
                    using (var searcher = new DirectorySearcher(gcRoot))
                    {
                        //http://en.wikipedia.org/wiki/Active_Directory
                        //http://support.microsoft.com/kb/243299
                        searcher.Filter = string.Format("(&(objectClass=user)(objectCategory=person)(sAMAccountName={0}))", EscapeLdapFilterValue(userName));
                        searcher.SearchScope = SearchScope.Subtree;
                        using (var result = searcher.FindAll())
                        {
                            // Zero or several matches leave user null, so callers must treat a
                            // null return as "not uniquely resolved".
                            if (result.Count == 1)
                                using (DirectoryEntry entry = result[0].GetDirectoryEntry())
                                    user = entry.ConvertToUser();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("ResolveUser: Failed with " + e.ToString(), Category);
                // Rethrows unchanged so callers see the original exception type and stack.
                throw;
            }

            return user;
        }

        /// <summary>
        /// Escapes the characters that have a special meaning in an LDAP search filter.
        /// </summary>
        private static string EscapeLdapFilterValue(string value)
        {
            var builder = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                switch (c)
                {
                    // Backslash must be escaped first in meaning too, since every other escape
                    // starts with one; for example "a*b" becomes "a\2ab".
                    case '\\': builder.Append("\\5c"); break;
                    case '*': builder.Append("\\2a"); break;
                    case '(': builder.Append("\\28"); break;
                    case ')': builder.Append("\\29"); break;
                    // A NUL would otherwise end the filter string early on the server side.
                    case '\0': builder.Append("\\00"); break;
                    default: builder.Append(c); break;
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// Gets the GC root. This will correctly get the closest GC from the DC of the user performing the call, with automatic fail over
        /// http://technet.microsoft.com/en-US/library/cc728188.aspx
        /// </summary>
        /// <returns></returns>
        /// <exception cref="System.ApplicationException">cannot retrieve GC root</exception>
        private DirectoryEntry GetRootDirectory()
        {
            try
            {
                DirectoryEntry dirRoot = null;

                Trace.WriteLine("GetRootDirectory", Category);

                //The easy way...
                // "GC://server.domain/DC=domain,DC=local" or GC:/ for whatever is in dir service
                var gcRoot = new DirectoryEntry("GC:");
                // The "GC:" entry is disposed by UsingDirectoryEntry once the child has been read,
                // so the returned child must stay usable after its parent is disposed.
                gcRoot.UsingDirectoryEntry(() =>
                {
                    var enumerator = gcRoot.Children.GetEnumerator();
                    // The first child of "GC:" is taken; the MoveNext result is not checked, so
                    // with no children Current throws and the catch below reports it.
                    enumerator.MoveNext();
                    dirRoot = (DirectoryEntry)enumerator.Current;
                });

                return dirRoot;
            }
            catch (Exception e)
            {
                Trace.WriteLine("GetGCRoot. Error: " + e.Message, Category);
                throw new ApplicationException("cannot retrieve GC root", e);
            }
        }
    }
}
