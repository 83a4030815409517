using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace LANDETRO.Common.Utilities
{
    /// <summary>
    /// Helper class to produce SHA keys
    /// </summary>
    public static class Hash
    {
        static Hash()
        {
        }

        public static string ComputeSHA256(params string[] args)
        {
            using (SHA256 sha256 = SHA256.Create())
                return ComputeHash(sha256, args);
        }

        public static string ComputeSHA1(params string[] args)
        {
            using (SHA1 sha1 = SHA1.Create())
                return ComputeHash(sha1, args);
        }

        private static string ComputeHash(HashAlgorithm hashAlgo, params string[] args)
        {
            StringBuilder b = new StringBuilder();

            if (args != null && args.Length > 0)
                for (int i = 0; i < args.Length; i++)
                {
                    b.Append(args[i]);
                }
            byte[] hash = hashAlgo.ComputeHash(Encoding.Unicode.GetBytes(b.ToString()));

            return ConvertHashToString(hash);
        }

        /// <summary>
        /// Converts a hash value to its string representation
        /// </summary>
        /// <param name="hash"></param>
        /// <returns></returns>
        private static string ConvertHashToString(byte[] hash)
        {
            // Build the final string by converting each byte into hex and appending it to a StringBuilder
            StringBuilder sb = new StringBuilder(64);
            foreach (byte b in hash)
                sb.Append(b.ToString("X2"));

            return sb.ToString();
        }
    }
}
