/*
 * Localized tab, search-box and save-button labels for assigning users or groups to a group,
 * loaded under AssignMemberToGroup_ keys.
 */
namespace LANDETRO.Directory.UI.Models.Resources
{
    public class AssignMemberToGroup : LocalizableModel
    {
        public string Tab_Users { set; get; }
        public string Tab_Groups { set; get; }
        public string Tab_Close { set; get; }

        public string SearchAUser { set; get; }
        public string SearchAGrp { set; get; }

        public string Btn_Save { set; get; }
    }
}
