using LANDETRO.Common.DirectoryElements;

namespace LANDETRO.Common.WCF.Base
{
    /// <summary>
    /// The directory that identities are checked against.
    /// </summary>
    public interface IDirectoryAuthentication
    {
        /// <summary>
        /// Throws when the credentials are not accepted.
        /// </summary>
        void Authenticate(string user, string password);

        /// <summary>
        /// The user of a DOMAIN\name account, or null when not uniquely found.
        /// </summary>
        Person ResolveUser(string name);
    }
}
