/*
 * Localized add, search and settings-menu labels for the group list, read under GroupsIndex_ keys.
 */
namespace LANDETRO.Directory.UI.Models.Resources
{
    public class GroupsIndex : LocalizableModel
    {
        public string Btn_AddGrp { set; get; }
        
        public string SearchForGrps { set; get; }
        public string SettingsMenuEditGrp { set; get; }
        public string SettingsMenuRemoveGrp { set; get; }
    }
}
