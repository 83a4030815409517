using LANDETRO.Common.Utilities;

namespace LANDETRO.Directory.Base
{
    public static class Secure
    {
        /// <summary>
        /// The password that is set in, and bound to, the directory for a user's password: its
        /// SHA-256 salted with the user name.
        /// </summary>
        public static string SecurePassword(string password, string salt)
        {
            return Hash.ComputeSHA256(password, salt);
        }
    }
}
