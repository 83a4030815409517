using System.DirectoryServices;
using LANDETRO.Common.Utilities;

namespace LANDETRO.Directory.Base.Utility
{
    public static class Utility
    {
        /// <summary>
        /// An entry bound with the given credentials (the service's own when null), over SSL when
        /// asked.
        /// </summary>
        public static DirectoryEntry GetDirectoryEntry(string path, string user, string password, bool ssl)
        {
            return new DirectoryEntry(path, user, password, ssl ? AuthenticationTypes.SecureSocketsLayer : AuthenticationTypes.None);
        }

        /// <summary>
        /// The code after "data" in a bind error's extended message, e.g. "52e".
        /// </summary>
        public static string RetrieveLDAPErrorCodeFromMessage(string extendedErrorMessage)
        {
            return ADHelper.RetrieveLDAPErrorCodeFromMessage(extendedErrorMessage);
        }
    }
}
