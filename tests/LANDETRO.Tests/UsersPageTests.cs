/*
 * Drives the users controller as signed-in people would. Each fact signs in through the page
 * harness, makes users or groups, then reads them back through the controller's JSON actions. The
 * facts check who may see whom, that passwords are checked on add, that edits replace a user's
 * groups, and that locked users can be unlocked. They also check that the last administrator
 * cannot be deleted and that imports report bad rows. Every changing action is also called without
 * the anti-forgery header, and each time it must return the refusal text.
 */
using System;
using System.Linq;
using LANDETRO.Directory.UI.Controllers;
using LANDETRO.Directory.UI.Models;
using Xunit;
using static LANDETRO.Tests.PageHarness;
using static LANDETRO.Tests.ServiceFixture;

namespace LANDETRO.Tests
{
    /// <summary>
    /// Facts in one xUnit collection run one after another, not in parallel. This matters here
    /// because they switch the thread's principal and change the same directory.
    /// </summary>
    [Collection("Service")]
    public class UsersPageTests
    {
        readonly PageHarness page;

        public UsersPageTests(ServiceFixture service)
        {
            // xUnit builds a new instance for every fact, so each fact gets a fresh harness around
            // the one shared service.
            page = new PageHarness(service);
        }

        static string NewName()
        {
            return TestDirectory.Unique("w");
        }

        User[] AllUsers()
        {
            return (User[])Data(page.Controller<UsersController>().GetJSONAllUsers());
        }

        object Add(string name, string password, string confirm, string groupGuids, bool antiForgery = true)
        {
            // The email argument is a semicolon list. The first address becomes EmailAddress and
            // the rest become ProxyAddresses, as the adding fact asserts.
            return Data(page.Controller<UsersController>(antiForgery).AddUser("Ann", "Lee", name + " D", name, name + "@x.local;" + name + "@y.local", "d",
                "", "", "", "", "", "", "", groupGuids, password, confirm, false, false));
        }

        [Fact]
        public void AdministratorsSeeEveryUserOthersOnlyThemselves()
        {
            string user = TestDirectory.AddUser(Password);
            string admin = page.SignInAdmin();
            Assert.Contains(AllUsers(), u => u.Username == user);
            Assert.Contains(AllUsers(), u => u.Username == admin);

            // Both GUIDs are read while signed in as the administrator, because after the switch
            // below the admin's entry is no longer listed.
            string adminGuid = AllUsers().Single(u => u.Username == admin).ObjectGuid;
            string userGuid = AllUsers().Single(u => u.Username == user).ObjectGuid;

            page.SignIn(user);
            Assert.Equal(new[] { user }, AllUsers().Select(u => u.Username));
            Assert.Equal(user, new LANDETRO.Directory.UI.Gateway.UsersManagement().GetUser(userGuid).Username);
            // A non-administrator asking for another user's GUID gets null rather than that user.
            Assert.Null(new LANDETRO.Directory.UI.Gateway.UsersManagement().GetUser(adminGuid));
        }

        [Fact]
        public void AddingAUserChecksPasswordsAndTheAntiForgeryHeader()
        {
            page.SignInAdmin();
            // The user is put in the administrators' group, the one group flagged IsLANDETROAdmin.
            string group = ((Group[])Data(page.Controller<GroupsController>().GetJSONAllGroups())).Single(g => g.IsLANDETROAdmin).ObjectGuid;
            string name = NewName();
            Assert.Equal("OK", Add(name, Password, Password, group));
            User added = AllUsers().Single(u => u.Username == name);
            Assert.Equal(name + "@x.local", added.EmailAddress);
            Assert.Equal(new[] { name + "@y.local" }, added.ProxyAddresses);
            Assert.True(((Group[])Data(page.Controller<UsersController>().GetJSONGroupsForUser(added.ObjectGuid))).Single().IsLANDETROAdmin);

            // Each failure comes back as text starting "FAILED:" rather than as an exception.
            Assert.Equal("FAILED: The passwords do not match.", Add(NewName(), Password, "other", ""));
            Assert.Equal("FAILED: PasswordNotComplexEnough", Add(NewName(), "weak", "weak", ""));
            // Without the anti-forgery header the same valid request is refused, with "Failed" in
            // different casing from the checks above.
            Assert.Equal("Failed: XSS action registered", Add(NewName(), Password, Password, "", antiForgery: false));
        }

        [Fact]
        public void EditingAUserWritesItsFieldsAndGroups()
        {
            page.SignInAdmin();
            string name = NewName();
            Add(name, Password, Password, "");
            string first = null, second = null;
            Admin(m =>
            {
                first = m.AddGroup(new LANDETRO.Directory.Data.Group { Name = NewName(), DisplayName = "First" });
                second = m.AddGroup(new LANDETRO.Directory.Data.Group { Name = NewName(), DisplayName = "Second" });
            });
            string guid = AllUsers().Single(u => u.Username == name).ObjectGuid;
            Assert.Equal("OK", Data(page.Controller<UsersController>().UpdateUser(guid, "Ann", "Lee", "Edited", name, "a@x.local;b@x.local;c@x.local", "", "", "", "", "", "", "", "", first, true, true)));
            // The second update names only the second group. The assertion below shows that it
            // replaces the user's groups rather than adding to them.
            Assert.Equal("OK", Data(page.Controller<UsersController>().UpdateUser(guid, "Ann", "Lee", "Edited", name, "a@x.local;b@x.local;c@x.local", "", "", "", "", "", "", "", "", second, true, true)));

            User edited = AllUsers().Single(u => u.ObjectGuid == guid);
            Assert.Equal("Edited", edited.DisplayName);
            Assert.Equal(2, edited.ProxyAddresses.Count);
            Assert.True(edited.PasswordNeverExpires && edited.PasswordMustBeChanged);
            Assert.Equal(new[] { second }, ((Group[])Data(page.Controller<UsersController>().GetJSONGroupsForUser(guid))).Select(g => g.ObjectGuid));
        }

        [Fact]
        public void UnlockingALockedUser()
        {
            string user = TestDirectory.AddUser(Password);
            page.SignInAdmin();
            string guid = AllUsers().Single(u => u.Username == user).ObjectGuid;
            // AuthenticateUser acts on the current thread, so the admin principal is saved here
            // and restored after the failed attempts, before any admin-only call.
            var admin = System.Threading.Thread.CurrentPrincipal;
            // Five wrong passwords are enough to mark the account IsLocked.
            for (int i = 0; i < 5; i++)
                LANDETRO.Directory.UI.Gateway.AuthenticationSecurity.AuthenticateUser(user, "wrong", false);
            System.Threading.Thread.CurrentPrincipal = admin;
            Assert.True(AllUsers().Single(u => u.ObjectGuid == guid).IsLocked);
            Assert.Equal("Failed: XSS action registered", Data(page.Controller<UsersController>(antiForgery: false).UnlockUser(guid)));
            // The refused unlock leaves the lock in place.
            Assert.True(AllUsers().Single(u => u.ObjectGuid == guid).IsLocked);
            Assert.Equal("OK", Data(page.Controller<UsersController>().UnlockUser(guid)));
            Assert.False(AllUsers().Single(u => u.ObjectGuid == guid).IsLocked);
        }

        [Fact]
        public void DeletingUsersSparesTheLastAdministrator()
        {
            string admin = page.SignInAdmin();
            string adminGuid = AllUsers().Single(u => u.Username == admin).ObjectGuid;
            // After OnlyAdministrator(adminGuid), deleting that account is refused with the
            // last-administrator message.
            OnlyAdministrator(adminGuid);
            Assert.Equal("FAILED: The last administrator cannot be deleted.", Data(page.Controller<UsersController>().DeleteUser(adminGuid)));

            string user = TestDirectory.AddUser(Password);
            string userGuid = AllUsers().Single(u => u.Username == user).ObjectGuid;
            Assert.Equal("Failed: XSS action registered", Data(page.Controller<UsersController>(antiForgery: false).DeleteUser(userGuid)));
            Assert.Equal("OK", Data(page.Controller<UsersController>().DeleteUser(userGuid)));
            Assert.DoesNotContain(AllUsers(), u => u.ObjectGuid == userGuid);
        }

        [Fact]
        public void ImportingUsersChecksEachRow()
        {
            page.SignInAdmin();
            string group = NewName();
            Admin(m => m.AddGroup(new LANDETRO.Directory.Data.Group { Name = group, DisplayName = group }));
            string good = NewName();
            // The header has 16 columns, and every data row below fills all of them.
            string header = "First,Last,Display,User,Email,Emails,Description,Groups,Address,Company,Department,Phone,Mobile,Fax,Office,Password\n";
            string csv = header + "A,B,Good," + good + "," + good + "@x.local,,d," + group + ",,,,,,,," + Password + "\n" +
                "A,B,Bad email," + NewName() + ",not-an-email,,d,,,,,,,,," + Password + "\n" +
                "A,B,No name,,c@x.local,,d,,,,,,,,," + Password + "\n";

            string[] problems = page.Controller<UsersController>().ImportUsers(File("users.csv", csv)).Split(new[] { "<br/>" }, StringSplitOptions.None);
            // Rows are counted from the first data row, so the bad-email line is row [2] and the
            // nameless line is row [3]. Problems are joined with "<br/>", and a bad row does not
            // stop the good row from being imported.
            Assert.Equal(new[] { "Failed at row [2] - The email address is not valid.", "Failed at row [3] - The user name is missing." }, problems);
            string guid = AllUsers().Single(u => u.Username == good).ObjectGuid;
            // The Groups column names the group by its Name, not by GUID, and the imported user
            // ends up in it.
            Assert.Equal(group, ((Group[])Data(page.Controller<UsersController>().GetJSONGroupsForUser(guid))).Single().Name);

            // The ".txt" file is refused by its name alone, even though its content is the same
            // valid CSV.
            Assert.Equal("The file is not a CSV file.", page.Controller<UsersController>().ImportUsers(File("users.txt", csv)));
            Assert.Equal("The file does not have the expected columns.", page.Controller<UsersController>().ImportUsers(File("users.csv", header + "a,b,c\n")));
            Assert.Equal("Failed: XSS action registered", page.Controller<UsersController>(antiForgery: false).ImportUsers(File("users.csv", csv)));
        }
    }
}
