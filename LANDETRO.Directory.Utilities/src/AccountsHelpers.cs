using System.Linq;

namespace LANDETRO.Directory.Utilities
{
    public static class AccountsHelpers
    {
        /// <summary>
        /// True when the password rates Medium or better.
        /// </summary>
        public static bool IsPasswordStrongEnough(string password)
        {
            return RatePassword(password) >= PasswordScore.Medium;
        }

        /// <summary>
        /// One point for each of: 8 characters, 12 characters, a lower case letter, an upper case
        /// letter, a digit, a symbol.
        /// </summary>
        private static PasswordScore RatePassword(string password)
        {
            if (string.IsNullOrEmpty(password))
                return PasswordScore.Blank;

            int score = 0;
            if (password.Length >= 8) score++;
            if (password.Length >= 12) score++;
            if (password.Any(char.IsLower)) score++;
            if (password.Any(char.IsUpper)) score++;
            if (password.Any(char.IsDigit)) score++;
            if (password.Any(c => !char.IsLetterOrDigit(c))) score++;

            return (PasswordScore)System.Math.Max(score, (int)PasswordScore.VeryWeak);
        }
    }
}
