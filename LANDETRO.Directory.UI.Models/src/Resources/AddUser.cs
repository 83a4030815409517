/*
 * Localized labels for the create-user wizard (user details, contact info, security settings) and
 * the user-import screen. The base constructor fills each property from "AddUser_" plus its name,
 * for example AddUser_Header_ContactInfo, before this class's members are used.
 */
namespace LANDETRO.Directory.UI.Models.Resources
{
    public class AddUser : LocalizableModel
    {
        public string Tab_CreateUser { set; get; }
        public string Tab_Import { set; get; }
        public string Tab_Close { set; get; }

        public string Header_UserDetails { set; get; }
        public string FirstName { set; get; }
        public string LastName { set; get; }
        public string DisplayName { set; get; }
        public string Username { set; get; }
        public string Email { set; get; }
        public string AddEmail { set; get; }
        public string Description { set; get; }
        public string ChooseGrp { set; get; }
        public string Tip_UserDetails { set; get; }

        public string Header_ContactInfo { set; get; }
        public string Address { set; get; }
        public string Company { set; get; }
        public string Department { set; get; }
        public string Phone { set; get; }
        public string Mobile { set; get; }
        public string Fax { set; get; }
        public string Office { set; get; }
        public string Tip_ContactInfo { set; get; }


        public string Header_SecuritySettings { set; get; }
        public string Password { set; get; }
        public string ConfirmPassword { set; get; }
        /// <summary>
        /// The lookup key follows the property name exactly, so this label reads
        /// AddUser_PasswordMeverExpires from the strings provider.
        /// </summary>
        public string PasswordMeverExpires { set; get; }
        public string UserMustChangePasswordOnLogin { set; get; }
        public string Tip_SecuritySettings { set; get; }

        public string Header_Import { set; get; }

        public string ChooseCSVFile { set; get; }
        public string Browse { set; get; }
        /// <summary>
        /// Format text used by GetTemplateLink; argument {0} is the import help link and {1} the
        /// caller's reference.
        /// </summary>
        public string Template { set; get; }

        public string Create { set; get; }
        public string Btn_Next { set; get; }
        public string Btn_Finish { set; get; }
        public string Btn_Back { set; get; }
        /// <summary>
        /// Same rule as group import but pointing at the user-import help page: lang "en" matches
        /// case-insensitively and keeps the bare page id.
        /// </summary>
        public string GetTemplateLink(string lang, string reference)
        {
            if (lang.Equals("en", System.StringComparison.InvariantCultureIgnoreCase))
            {
                return string.Format(Template, "http://go.example/?pageid=directory2.0ImportUsers", reference);
            }
            else
            {
                // Other languages get "_" plus the code, so lang "fr" yields a page id ending in
                // _fr; a null lang throws on the Equals call.
                return string.Format(Template, "http://go.example/?pageid=directory2.0ImportUsers_" + lang, reference);
            }
        }
    }
}
