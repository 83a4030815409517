/*
 * Localized labels for the group details tab and the members tab, including the empty-members text
 * and the edit panel's save and discard buttons; each is loaded by the base constructor under a
 * GroupInfo_ key.
 */
namespace LANDETRO.Directory.UI.Models.Resources
{
    public class GroupInfo : LocalizableModel
    {
        public string Tab_Group { set; get; }
        public string Tab_Members { set; get; }

        public string GroupDetails { set; get; }
        public string DisplayName { set; get; }
        public string Email { set; get; }
        public string AddEmail { set; get; }
        public string Description { set; get; }
        public string Name { set; get; }
        public string ChooseGrp { set; get; }

        public string UsersList { set; get; }
        public string NoMembers { set; get; }
        public string EditPnl_Save { set; get; }
        public string EditPnl_Discard { set; get; }
    }
}
