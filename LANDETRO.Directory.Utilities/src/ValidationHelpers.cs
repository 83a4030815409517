using System.Text.RegularExpressions;

namespace LANDETRO.Directory.Utilities
{
    public static class ValidationHelpers
    {
        static readonly Regex Email = new Regex(@"^[^@\s;,]+@[^@\s;,]+\.[^@\s;,.]+$");
        static readonly Regex Name = new Regex(@"^[^""/\\\[\]:;|=,+*?<>@]{1,64}$");

        /// <summary>
        /// name@domain.tld, with no spaces or separators.
        /// </summary>
        public static bool EmailValid(string email)
        {
            return email != null && Email.IsMatch(email.Trim());
        }

        /// <summary>
        /// A user or group name the directory accepts: 1 to 64 characters, none of " / \ [ ] : ; | = , + * ? &lt; &gt; @.
        /// </summary>
        public static bool NameValid(string name)
        {
            return name != null && name.Trim().Length > 0 && Name.IsMatch(name);
        }
    }
}
