/*
 * Drives the groups and users pages through their controllers as a signed-in administrator. It
 * unwraps each JSON result with Data and checks the "OK" or "FAILED:" strings they return. Groups
 * get fresh names, so every test works on its own objects in the shared directory. Results are
 * read back through GetJSONAllGroups and the users controller.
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
    [Collection("Service")]
    public class GroupsPageTests
    {
        /// <summary>
        /// xUnit creates this class once per test, so each test gets its own harness over the
        /// shared service.
        /// </summary>
        readonly PageHarness page;

        public GroupsPageTests(ServiceFixture service)
        {
            page = new PageHarness(service);
        }

        static string NewName()
        {
            return TestDirectory.Unique("g");
        }

        Group[] AllGroups()
        {
            // Data unwraps the JSON result, which holds a Group array here.
            return (Group[])Data(page.Controller<GroupsController>().GetJSONAllGroups());
        }

        Group Named(string name)
        {
            // Single fails the test if the name is missing or appears twice.
            return AllGroups().Single(g => g.Name == name);
        }

        string[] Parents(string guid)
        {
            // The groups-for-user call is given a group's GUID here and returns the GUIDs of the
            // groups it belongs to.
            return ((Group[])Data(page.Controller<UsersController>().GetJSONGroupsForUser(guid))).Select(g => g.ObjectGuid).ToArray();
        }

        string Add(string name, string displayName, string parents)
        {
            // The two addresses are passed as one semicolon-separated string and the parents as
            // GUIDs. The result is "OK" or a FAILED: message.
            return (string)Data(page.Controller<GroupsController>().AddGroup("d", displayName, name + "@x.local;" + name + "@y.local", name, parents));
        }

        [Fact]
        public void GroupsAreListedWithTheAdministratorsGroupMarked()
        {
            page.SignInAdmin();
            Assert.True(Named("LANDETROAdministrators").IsLANDETROAdmin);
        }

        [Fact]
        public void AddingAGroupNeedsItsNames()
        {
            page.SignInAdmin();
            string parent = NewName(), child = NewName();
            Assert.Equal("OK", Add(parent, "Parent", ""));
            Assert.Equal("OK", Add(child, "Child", Named(parent).ObjectGuid));
            Group added = Named(child);
            // Of the two addresses given, only the second is listed among the proxy addresses.
            Assert.Equal(new[] { child + "@y.local" }, added.ProxyAddresses);
            Assert.Equal(new[] { Named(parent).ObjectGuid }, Parents(added.ObjectGuid));

            // Each missing name gets its own FAILED: message.
            Assert.Equal("FAILED:Name cannot be left empty", Add("", "No name", ""));
            Assert.Equal("FAILED:Display name cannot be left empty", Add(NewName(), "", ""));
        }

        [Fact]
        public void EditingAGroupWritesItsDetailsAndParents()
        {
            page.SignInAdmin();
            string first = NewName(), second = NewName(), group = NewName();
            Add(first, "First", "");
            Add(second, "Second", "");
            Add(group, "Group", Named(first).ObjectGuid);
            string guid = Named(group).ObjectGuid;

            // Updating replaces the parent list: the group leaves first and belongs only to
            // second.
            Assert.Equal("OK", Data(page.Controller<GroupsController>().UpdateGroup(guid, "new", "Renamed", "z@x.local", group, Named(second).ObjectGuid)));
            Group edited = Named(group);
            Assert.Equal("Renamed", edited.DisplayName);
            Assert.Equal("z@x.local", edited.EmailAddress);
            Assert.Equal(new[] { Named(second).ObjectGuid }, Parents(guid));
        }

        [Fact]
        public void MembersAreAddedListedAndRemovedButNotTheLastAdministrator()
        {
            // SignInAdmin returns the administrator's user name, which is used at the end to find
            // its GUID.
            string admin = page.SignInAdmin();
            string group = NewName(), member = NewName();
            Add(group, "Group", "");
            Add(member, "Member", "");
            string guid = Named(group).ObjectGuid;
            string[] names = { TestDirectory.AddUser(Password), TestDirectory.AddUser(Password) };
            string[] two = ((User[])Data(page.Controller<UsersController>().GetJSONAllUsers())).Where(u => names.Contains(u.Username)).Select(u => u.ObjectGuid).ToArray();

            // The member list is the member group's GUID plus the two user GUIDs joined by
            // semicolons.
            Assert.Equal("OK", Data(page.Controller<GroupsController>().UpdateGroupAssignments(guid, Named(member).ObjectGuid, string.Join(";", two))));
            LANDETROEntry[] entries = (LANDETROEntry[])Data(page.Controller<UsersController>().GetJSONUsersForGroup(guid));
            // The three entries are the member group and the two users. The groups-for-group call
            // returns a List rather than an array.
            Assert.Equal(3, entries.Length);
            Assert.Equal(new[] { Named(member).ObjectGuid }, ((System.Collections.Generic.List<Group>)Data(page.Controller<UsersController>().GetJSONGroupsForGroup(guid))).Select(g => g.ObjectGuid));
            // Only the two assigned users are flagged as associated with this group.
            Assert.Equal(2, ((User[])Data(page.Controller<UsersController>().GetJSONAllUsersWithAssociationInfo(guid))).Count(u => u.AssociatedToGroup));

            Assert.Equal("OK", Data(page.Controller<GroupsController>().RemoveMemberFromGroup(guid, two[0])));
            // Removing one user leaves the member group and the other user.
            Assert.Equal(2, ((LANDETROEntry[])Data(page.Controller<UsersController>().GetJSONUsersForGroup(guid))).Length);

            string adminGuid = ((User[])Data(page.Controller<UsersController>().GetJSONAllUsers())).Single(u => u.Username == admin).ObjectGuid;
            // OnlyAdministrator gives the group from which removing this administrator must be
            // refused.
            string admins = OnlyAdministrator(adminGuid);
            Assert.Equal("FAILED:Cannot disassociate last admin user", Data(page.Controller<GroupsController>().RemoveMemberFromGroup(admins, adminGuid)));
        }

        [Fact]
        public void DeletingGroupsSparesTheAdministratorsGroup()
        {
            page.SignInAdmin();
            string group = NewName();
            Add(group, "Group", "");
            Assert.Equal("OK", Data(page.Controller<GroupsController>().DeleteGroup(Named(group).ObjectGuid)));
            Assert.DoesNotContain(AllGroups(), g => g.Name == group);
            // The administrators group itself cannot be deleted.
            Assert.Equal("FAILED:Cannot delete default Admin grouop", Data(page.Controller<GroupsController>().DeleteGroup(Named("LANDETROAdministrators").ObjectGuid)));
        }

        [Fact]
        public void ImportingGroupsChecksEachRowAndJoinsEarlierGroups()
        {
            page.SignInAdmin();
            string first = NewName(), second = NewName();
            string header = "Display,Name,Email,Emails,Description,Member of\n";
            // Data row 2 names the first group in its last column, and data row 3 leaves the name
            // empty.
            string csv = header + first + "," + first + ",,,d,\n" + second + "," + second + ",,,d," + first + "\n" + "No name,,,,d,\n";

            // Rows are counted from the first data row. Rows before the failing one stay imported,
            // so the second group already belongs to the first.
            Assert.Equal("Failed at row [3] - The name is missing.", page.Controller<GroupsController>().ImportGroups(File("groups.csv", csv)));
            Assert.Equal(new[] { Named(first).ObjectGuid }, Parents(Named(second).ObjectGuid));

            // A .txt extension alone is refused, and a two-column file fails the column check.
            Assert.Equal("The file is not a CSV file.", page.Controller<GroupsController>().ImportGroups(File("groups.txt", csv)));
            Assert.Equal("The file does not have the expected columns.", page.Controller<GroupsController>().ImportGroups(File("groups.csv", header + "a,b\n")));
            // Without the anti-forgery setup the controller refuses the import outright.
            Assert.Equal("FAILED: XSS action registered", page.Controller<GroupsController>(antiForgery: false).ImportGroups(File("groups.csv", csv)));
        }
    }
}
