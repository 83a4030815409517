namespace LANDETRO.Common.WCF.Base
{
    /// <summary>
    /// General purpose client credentials.
    /// </summary>
    public class ClientCredentials
    {
        /// <summary>
        /// Property to get/set user name.
        /// </summary>
        public string Username
        {
            get;
            set;
        }
        /// <summary>
        /// Property to get/set user password.
        /// </summary>
        public string Password
        {
            get;
            set;
        }
        /// <summary>
        /// Property to get/set a company name, usefull for multi tenant applications.
        /// </summary>
        public string CompanyName
        {
            get;
            set;
        }
        /// <summary>
        /// Constructor that sets username and password.
        /// </summary>
        /// <param name="username">User name.</param>
        /// <param name="password">User password.</param>
        public ClientCredentials(string username, string password)
        {
            // No validation is done here, so null or empty username and password are stored as
            // given.
            Username = username;
            Password = password;
        }
        /// <summary>
        /// Constructor that sets username, password and company name.
        /// </summary>
        /// <param name="username">User name.</param>
        /// <param name="password">User password.</param>
        /// <param name="companyName">Company name.</param>
        public ClientCredentials(string username, string password, string companyName)
            :
            this(username, password)
        {
            // Chaining assigns Username and Password before CompanyName.
            CompanyName = companyName;
        }

        /// <summary>
        /// Constructor that only the company name.
        /// </summary>
        /// <param name="companyName">Company name.</param>
        public ClientCredentials(string companyName)
        {
            // Username and Password stay null with this constructor, so consumers must accept
            // credentials that carry only a company name.
            CompanyName = companyName;
        }
    }
}
