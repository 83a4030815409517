namespace LANDETRO.Directory.UI.Models.Resources
{
    /// <summary>
    /// Screen texts for the login page, including default login labels and values.
    /// </summary>
    public class Logon : LocalizableModel
    {
        public string H_Title { set; get; }
        public string DefaultLogin_Title { set; get; }
        public string DefaultLogin_Uname { set; get; }
        public string DefaultLogin_Uname_Value { set; get; }
        public string DefaultLogin_Password { set; get; }
        public string DefaultLogin_Password_Value { set; get; }
        public string Username { set; get; }
        public string Password { set; get; }
        public string RememberMe { set; get; }
        public string LoginButton { set; get; }
        public string Copyright { set; get; }       
    }
}
