namespace LANDETRO.Directory.WCF
{
    /// <summary>
    /// How a client calls the directory service: as the signed-in user or as the Windows account
    /// running it.
    /// </summary>
    public enum AuthenticationType
    {
        Windows,
        User
    }

    public static class WCFEnvironment
    {
        /// <summary>
        /// The folder holding WCFClientSettings.xml.
        /// </summary>
        public static string ClientSettingsPath { get; set; }
    }
}
