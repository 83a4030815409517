using System;
using System.Linq;
using System.Security.Principal;
using LANDETRO.Common.DirectoryElements;
using LANDETRO.Common.Utilities;


namespace LANDETRO.Common.WCF.Base
{
    [Serializable]
    public class FormsIdentity : BaseIdentity, IIdentity
    {
        protected bool isAuthenticated;
        protected string name;
        protected string password;
        string tenantName;

        /// <summary>
        /// Passed to Logger along with each message this class logs.
        /// </summary>
        string Category = "FormsIdentity";

        /// <summary>
        /// Default Constructor.
        /// Deserializing from clients require default parameter less constructor.
        /// That is why we needed to set the properties.
        /// </summary>
        public FormsIdentity()
        {
        }

        public string TenantName
        {
            get
            {
                return tenantName;
            }
            set
            {
                tenantName = value;
            }
        }

        /// <summary>
        /// No setter, so the password can only be supplied through a constructor.
        /// </summary>
        public string Password
        {
            get
            {
                return password;
            }
        }

        public string Name
        {
            get
            {
                return name;
            }
        }

        /// <summary>
        /// Creates unauthenticated session object with username and password.
        /// </summary>
        /// <param name="name">The user name.</param>
        /// <param name="password">The users' password</param>
        public FormsIdentity(string name, string password, Error error)
            :
            base(error)
        {
            // Only this constructor forwards an Error to the base; the other constructors leave
            // Error null.
            this.name = name;
            this.password = password;
            isAuthenticated = false;
        }

        /// <summary>
        /// Creates unauthenticated session object with username and password.
        /// </summary>
        /// <param name="name">The user name.</param>
        /// <param name="password">The users' password</param>
        public FormsIdentity(string name, string password)
        {
            this.name = name;
            this.password = password;
            isAuthenticated = false;
        }

        /// <summary>
        /// Creates unauthenticated session object with username and password.
        /// </summary>
        /// <param name="name">The user name.</param>
        /// <param name="password">The users' password</param>
        public FormsIdentity(string name, string password, string tenantName)
        {
            this.name = name;
            this.password = password;
            isAuthenticated = false;
            // The tenant is set only here or through the TenantName setter.
            this.tenantName = tenantName;
        }

        /// <summary>
        /// Creates authenticated session object with username and password.
        /// </summary>
        /// <param name="name">The user name.</param>
        /// <param name="password">The users' password</param>
        public FormsIdentity(string name, string password, IDirectoryAuthentication authentication)
        {
            // Null or empty credentials throw FormatException before the directory is contacted.
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(password))
            {
                throw new FormatException("Invalid name and/or password format. Ensure not empty.");
            }

            // The password is not stored by this constructor, so Password stays null on an
            // authenticated identity.
            this.name = name;

            try
            {
                // Failure is signalled only by an exception; returning normally counts as success.
                authentication.Authenticate(name, password);

                isAuthenticated = true;
                Logger.Info("FormsIdentity: Ctor, authenticated user [{0}]", Category, name);
            }
            catch (Exception)
            {
                Logger.Warn("FormsIdentity: Ctor, authenticated failed for user [{0}]", Category, name);
                // The bare rethrow keeps the original stack trace, and the constructor fails, so
                // no identity object is returned.
                throw;
            }
        }

        public virtual string AuthenticationType
        {
            get
            {
                // Reads the raw field, so "Forms" is still returned after expiry until
                // IsAuthenticated has been read and has cleared the flag.
                if (isAuthenticated)
                {
                    return "Forms";
                }

                return string.Empty;
            }
        }

        public bool IsAuthenticated
        {
            get
            {
                //check to see if the session expired.
                if (IsExpired && isAuthenticated)
                {
                    isAuthenticated = false;
                }

                return isAuthenticated;
            }
        }
    }
}
