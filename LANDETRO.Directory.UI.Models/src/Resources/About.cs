/*
 * Localized text for the about page; its string properties are filled by the base constructor from
 * keys such as About_Header.
 */
namespace LANDETRO.Directory.UI.Models.Resources
{
    public class About : LocalizableModel
    {
        public Libraries libs;

        public string Header { set; get; }
        public string Copyright { set; get; }
        public string VersionInfo { set; get; }
        /// <summary>
        /// BuildNo, Version and libs are fields, so the base constructor's property loop skips them
        /// and they stay null until assigned.
        /// </summary>
        public string BuildNo;
        public string Version;
        public string VersionRowHeader { set; get; }
        public string BuildRowHeader { set; get; }
        public string ThirdPartyLicHeader { set; get; }
        public string ComponentColHeader { set; get; }
        public string VersionColHeader { set; get; }
        public string LicenseColHeader { set; get; }
    }
}
