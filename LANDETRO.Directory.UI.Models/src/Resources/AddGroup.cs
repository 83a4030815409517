/*
 * Localized labels for the create-group and group-import screens, loaded by the base constructor
 * under keys like AddGroup_Tab_Import. GetTemplateLink uses the loaded Template text as a format
 * string.
 */
namespace LANDETRO.Directory.UI.Models.Resources
{
    public class AddGroup : LocalizableModel
    {
        public string Tab_CreateGroup { set; get; }
        public string Tab_Import { set; get; }
        public string Tab_Close { set; get; }

        public string Header_GroupInfo { set; get; }
        public string DisplayName { set; get; }
        public string Name { set; get; }
        public string Email { set; get; }
        public string AddEmail { set; get; }
        public string Description { set; get; }
        public string ChooseGrp { set; get; }
        public string Tip_GroupInfo { set; get; }

        public string Header_Import { set; get; }

        public string ChooseCSVFile { set; get; }
        public string Browse { set; get; }
        public string Template { set; get; }

        public string Create { set; get; }
        public string Btn_Next { set; get; }
        public string Btn_Finish { set; get; }
        public string Btn_Back { set; get; }

        /// <summary>
        /// Template is a format string taking the help link as argument {0} and reference as {1};
        /// lang "en", in any letter case, picks the English page, and a null lang throws.
        /// </summary>
        public string GetTemplateLink(string lang, string reference)
        {
            if (lang.Equals("en", System.StringComparison.InvariantCultureIgnoreCase))
            {
                return string.Format(Template, "http://go.example/?pageid=directory2.0ImportGroups", reference);
            }
            else
            {
                // For another language the code follows an underscore, so "de" selects the page id
                // ending in _de.
                return string.Format(Template, "http://go.example/?pageid=directory2.0ImportGroups_" + lang, reference);
            }
        }
    }
}
