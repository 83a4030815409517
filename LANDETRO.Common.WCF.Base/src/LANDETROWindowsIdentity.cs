using System;
using System.Linq;
using System.Security.Principal;
using LANDETRO.Common.DirectoryElements;
using LANDETRO.Common.Utilities;


namespace LANDETRO.Common.WCF.Base
{
    [Serializable]
    public class LANDETROWindowsIdentity : BaseIdentity,  IIdentity
    {
        bool isAuthenticated;
        string name;
        string Category = "LANDETROWindowsIdentity";

        /// <summary>
        /// Default Constructor.
        /// Deserializing from clients require default parameter less constructor.
        /// That is why we needed to set the properties.
        /// </summary>
        public LANDETROWindowsIdentity()
        {
        }

        public string Name
        {
            get
            {
                return name;
            }
        }

        /// <summary>
        /// Creates unauthenticated session object with username.
        /// </summary>
        /// <param name="name">The user name.</param>
        public LANDETROWindowsIdentity(string name)
        {
            this.name = name;
            // Identities built by name alone are never authenticated.
            isAuthenticated = false;
        }

        /// <summary>
        /// Creates unauthenticated session object with username and a <see cref="LANDETRO.Common.WCF.Base.Error"/> object.
        /// </summary>
        /// <param name="name">The user name.</param>
        /// <param name="error">A <see cref="LANDETRO.Common.WCF.Base.Error"/> object.</param>
        public LANDETROWindowsIdentity(string name, Error error)
            :
            base(error)
        {
            // isAuthenticated keeps its default of false here.
            this.name = name;
        }

        /// <summary>
        /// Creates authenticated session object for a username resolved through the directory.
        /// </summary>
        /// <param name="name">The user name.</param>
        /// <param name="authentication">The directory used to resolve the user.</param>
        public LANDETROWindowsIdentity(string name, IDirectoryAuthentication authentication)
        {
            // Null or empty names throw FormatException before the directory lookup.
            if (string.IsNullOrEmpty(name))
            {
                throw new FormatException("Empty name.");
            }

            this.name = name;

            try
            {
                Person person = authentication.ResolveUser(name);
                // Success requires a resolved Person with a non-empty ObjectGuid. No password is
                // checked; resolving the name alone authenticates.
                if (person != null && !string.IsNullOrEmpty(person.ObjectGuid))
                {
                    isAuthenticated = true;
                    Logger.Info("LANDETROWindowsIdentity: Ctor, authenticated user [{0}]", Category, name);
                }
                else
                {
                    Logger.Warn("LANDETROWindowsIdentity: Ctor, authenticated failed for user [{0}]", Category, name);
                    // The warning is already logged, so the ApplicationException catch below
                    // rethrows it without logging a second time.
                    throw new ApplicationException("Could not resolve user");
                }
            }
            catch (ApplicationException)
            {
                //Just re throw.
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure is logged with its full details and rethrown, so construction
                // fails.
                Logger.Warn("LANDETROWindowsIdentity: Ctor, authenticated failed for user [{0}] with [{1}] ", Category, name, ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// Not virtual, unlike the FormsIdentity counterpart, and it ignores expiry.
        /// </summary>
        public string AuthenticationType
        {
            get
            {
                if (isAuthenticated)
                {
                    return "LANDETROWindows";
                }

                return string.Empty;
            }
        }

        public bool IsAuthenticated
        {
            get
            {
                //check to see if the session expired.
                return !IsExpired && isAuthenticated;
            }
        }
    }
}
