namespace LANDETRO.Directory.Utilities
{
    /// <summary>
    /// Classifications of password strength
    /// </summary>
    public enum PasswordScore
    {
        /// <summary>
        /// Ordered from weakest to strongest, so comparing the underlying values ranks strength.
        /// </summary>
        Blank,
        VeryWeak,
        Weak,
        Medium,
        OK,
        Strong,
        VeryStrong
    }
}
