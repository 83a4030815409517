/*
 * Localized menu labels plus a help link chosen by role and language.
 */
namespace LANDETRO.Directory.UI.Models.Resources
{
    public class MainMenu : LocalizableModel
    {
        /// <summary>
        /// The base constructor runs first and may load Menu_Help_UserManualLink from
        /// MainMenu_Menu_Help_UserManualLink; this body then replaces it with the computed link.
        /// admin selects the administrator help page instead of the user one.
        /// </summary>
        public MainMenu(string lang, bool admin)
        {
            var userManualLink = "http://go.example/?pageid=directory2.0UserHelp";

            if (admin)
            {
                userManualLink = "http://go.example/?pageid=directory2.0Help";
            }

            if (lang.Equals("en", System.StringComparison.InvariantCultureIgnoreCase))
            {
                Menu_Help_UserManualLink = userManualLink;
            }
            else
            {
                // For lang "es" the link gets _es appended to its page id, while lang "EN" counts
                // as English.
                Menu_Help_UserManualLink = userManualLink + "_" + lang;
            }
        }
        public string Menu_Home { set; get; }
        public string Menu_Manage { set; get; }
        public string Menu_Manage_Users { set; get; }
        public string Menu_Manage_Grps { set; get; }
        public string Menu_Help_UserManual { set; get; }
        public string Menu_Help_UserManualLink { set; get; }
        public string Menu_Help_Knowledgebase { set; get; }
        public string Menu_Help_About { set; get; }
        public string Menu_Acct_Logout { set; get; }
    }
}
