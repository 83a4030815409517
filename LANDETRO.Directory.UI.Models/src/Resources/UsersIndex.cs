/*
 * Localized add-user button, search box and per-user settings-menu labels for the user list, read
 * under UsersIndex_ keys.
 */
namespace LANDETRO.Directory.UI.Models.Resources
{
    public class UsersIndex : LocalizableModel
    {
        public string Btn_AddUsr { set; get; }
        public string SearchForUsers { set; get; }

        public string SettingsMenuEditUsr { set; get; }
        public string SettingsMenuUnlockUsr { set; get; }
        public string SettingsMenuRemoveUsr { set; get; }

    }
}
