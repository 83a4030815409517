/*
 * Localized labels for the group members list, loaded by the base constructor under GroupMembers_
 * keys.
 */
namespace LANDETRO.Directory.UI.Models.Resources
{
    public class GroupMembers : LocalizableModel
    {
        public string AddMember { set; get; }
        public string DisassociateToGrp { set; get; }
        public string NoMembers { set; get; }
        public string SearchMember { set; get; }
    }
}
