/*
 * Checks, without the directory service, how the UI models, the string resources, the password and
 * name rules and the CSV parser behave. Each fact builds its own objects and asserts on their
 * results, so the facts share no state and need no set-up or order.
 */
using LANDETRO.Directory.UI.Localization;
using LANDETRO.Directory.UI.Models;
using LANDETRO.Directory.UI.Models.Resources;
using LANDETRO.Directory.Utilities;
using Xunit;

namespace LANDETRO.Tests
{
    public class UIModelsTests
    {
        [Fact]
        public void AdminGroupNameFlagsTheGroupAndEntryTypeFollowsTheClass()
        {
            Group admins = new Group { Name = "landetroadministrators" };
            Assert.True(admins.IsLANDETROAdmin);
            // The group named for administrators also reports Suspended as true.
            Assert.True(admins.Suspended);
            Assert.False(new Group { Name = "Sales" }.IsLANDETROAdmin);
            Assert.Equal("Group", admins.Type);
            Assert.Equal(LANDETROEntryType.User, new User().EntryType);
        }

        [Fact]
        public void StringsComeFromTheBuiltResourceAssembly()
        {
            StringsProvider provider = new StringsProvider();
            provider.BeginInit();
            // The lookup key is all lower case, so finding "Add user" shows that GetString matches
            // keys regardless of case. An unknown key gives null, not an empty string.
            Assert.Equal("Add user", provider.GetString("usersindex_btn_addusr"));
            Assert.Null(provider.GetString("No_Such_Key"));

            string script = provider.GetJavascriptItems();
            Assert.StartsWith("var test = {", script);
            // The script keeps the key's own casing, "UsersIndex_Btn_AddUsr", even though the
            // lookup above used lower case. It writes one tab-indented entry per string, inside a
            // "var test" object that ends with CRLF line breaks.
            Assert.Contains("\tUsersIndex_Btn_AddUsr: \"Add user\"", script);
            Assert.EndsWith("\r\n};\r\n", script);
        }

        [Fact]
        public void LocalizableModelFillsEachPropertyFromItsKey()
        {
            AddUser model = new AddUser();
            Assert.Equal("First name", model.FirstName);
            Assert.Equal("Password never expires", model.PasswordMeverExpires);
            Assert.Equal("The passwords do not match.", LocalizableModel.Localize("AddUser_PwdDoNotMatch"));
            // The template link carries the language code after the template name, so "de" yields
            // "directory2.0ImportUsers_de".
            Assert.Contains("directory2.0ImportUsers_de", model.GetTemplateLink("de", "t.csv"));
        }

        [Fact]
        public void PasswordsRatedMediumOrBetterAreStrongEnough()
        {
            // "Password123" is rated medium or better and passes. All-lowercase "password" and the
            // empty string fall below medium.
            Assert.True(AccountsHelpers.IsPasswordStrongEnough("Password123"));
            Assert.False(AccountsHelpers.IsPasswordStrongEnough("password"));
            Assert.False(AccountsHelpers.IsPasswordStrongEnough(""));
        }

        [Fact]
        public void EmailsAndNamesAreValidated()
        {
            Assert.True(ValidationHelpers.EmailValid("ann@example.com"));
            Assert.False(ValidationHelpers.EmailValid("ann@example"));
            Assert.False(ValidationHelpers.EmailValid("ann example.com"));
            Assert.True(ValidationHelpers.NameValid("ann.smith"));
            Assert.False(ValidationHelpers.NameValid("ann,smith"));
            Assert.False(ValidationHelpers.NameValid(" "));
        }

        [Fact]
        public void CsvParserKeepsQuotedCommasDoubledQuotesAndLineBreaks()
        {
            // Row 1 traces to a | b,c | say "hi": the quotes keep the comma inside a field, and a
            // doubled quote becomes one quote. Row 2 has a CRLF inside quotes, which stays in the
            // middle field. Row 3's "" gives an empty field.
            string csv = "a,\"b,c\",\"say \"\"hi\"\"\"\r\n1,\"two\r\nlines\",3\r\nx,\"\",y\r\n";
            using (CSVParser parser = new CSVParser(new System.IO.StreamReader(new System.IO.MemoryStream(System.Text.Encoding.UTF8.GetBytes(csv)))))
            {
                var lines = parser.Parse();
                Assert.Equal(new[] { "a", "b,c", "say \"hi\"" }, lines[0]);
                Assert.Equal(3, lines[1].Count);
                // Only the two halves are checked, so the test does not fix which line break the
                // parser keeps inside the field.
                Assert.Contains("two", lines[1][1]);
                Assert.Contains("lines", lines[1][1]);
                Assert.Equal(new[] { "x", "", "y" }, lines[2]);
            }
        }
    }
}
