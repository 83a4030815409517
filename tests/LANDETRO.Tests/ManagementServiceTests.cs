using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using LANDETRO.Directory.API;
using LANDETRO.Directory.Data;
using LANDETRO.Directory.WCF;
using Xunit;
using static LANDETRO.Tests.ServiceFixture;

namespace LANDETRO.Tests
{
    /// <summary>
    /// The collection shares one running service with the other classes in "Service" and keeps
    /// their tests from running in parallel with these.
    /// </summary>
    [Collection("Service")]
    public class ManagementServiceTests
    {
        const string Password = "Passw0rd!x";

        /// <summary>
        /// The fixture is taken only to tie this class to the shared running service; the helpers
        /// reach it through static members.
        /// </summary>
        public ManagementServiceTests(ServiceFixture service)
        {
        }

        /// <summary>
        /// Calls it as the gateway does: as the signed-in user.
        /// </summary>
        static T As<T>(GFIDSPrincipal user, Func<IManagement, T> call)
        {
            // A User client sends the thread's principal, so it is set before the client is made.
            // It stays set after the call, so later User clients on this thread act as the same
            // user.
            Thread.CurrentPrincipal = user;
            using (WCFClient<IManagement> client = new WCFClient<IManagement>(AuthenticationType.User))
                return call(client.Client);
        }

        /// <summary>
        /// Fills every field the tests read back. The proxy address is in a different domain from
        /// the e-mail address, so the two cannot be confused.
        /// </summary>
        static User NewUser(string name, bool mustChange = false)
        {
            return new User { Username = name, DisplayName = name + " D", EmailAddress = name + "@landetro.local", ProxyAddresses = new List<string> { name + "@other.local" },
                FirstName = "Ann", LastName = "Lee", Phone = "123", Password = Password, PasswordMustBeChanged = mustChange };
        }

        /// <summary>
        /// The service reports a refused operation as a fault whose detail Message holds an error
        /// name such as "ObjectAlreadyExists".
        /// </summary>
        static LANDETRODirectoryException Fault(Action action)
        {
            return Assert.Throws<FaultException<LANDETRODirectoryException>>(action).Detail;
        }

        [Fact]
        public void CreatedUserSignsInAndIsInItsGroups()
        {
            string groupGuid = Admin(m => m.AddGroup(new Group { Name = TestDirectory.Unique("g"), DisplayName = "G" }));
            string name = TestDirectory.Unique("u");
            string guid = Admin(m => m.AddUserWithGroups(NewUser(name), new[] { groupGuid, "", null }));

            GFIDSPrincipal principal = SignIn(name, Password);
            Assert.Equal(guid, ((GFIDSIdentity)principal.Identity).Guid);
            Assert.Equal(new[] { groupGuid }, Admin(m => m.GetAllGroupsForUser(guid)).Select(g => g.ObjectGuid));
            // A second user with the same name is refused, not merged.
            Assert.Equal("ObjectAlreadyExists", Fault(() => Admin(m => m.AddUser(NewUser(name)))).Message);
        }

        [Fact]
        public void UsersAreListedReadUpdatedAndDeleted()
        {
            string name = TestDirectory.Unique("u");
            string guid = Admin(m => m.AddUser(NewUser(name)));
            // Five characters is the "u" prefix plus four of the eight hex digits, so the search
            // matches on part of a name.
            Assert.Contains(Admin(m => m.GetAllUsers(name.Substring(0, 5))), u => u.ObjectGuid == guid);
            // An empty filter lists every user.
            Assert.Contains(Admin(m => m.GetAllUsers("")), u => u.ObjectGuid == guid);

            User user = Admin(m => m.GetUser(guid));
            Assert.Equal(name + " D", user.DisplayName);
            Assert.Equal(new[] { name + "@other.local" }, user.ProxyAddresses);
            Assert.Equal("Lee", user.LastName);
            // A new user's password expires unless set otherwise.
            Assert.False(user.PasswordNeverExpires);

            user.DisplayName = "Renamed";
            user.ProxyAddresses = new List<string> { "a@x.local", "b@x.local" };
            user.PasswordNeverExpires = true;
            user.PasswordMustBeChanged = true;
            Admin(m => { m.UpdateUser(user); return 0; });
            User updated = Admin(m => m.GetUser(guid));
            Assert.Equal("Renamed", updated.DisplayName);
            Assert.Equal(2, updated.ProxyAddresses.Count);
            Assert.True(updated.PasswordNeverExpires);
            Assert.True(updated.PasswordMustBeChanged);

            Admin(m => { m.DeleteUser(guid); return 0; });
            Assert.Null(Admin(m => m.GetUser(guid)));
            // Updating a deleted user gives GeneralFailure, while reading one gives null.
            Assert.Equal("GeneralFailure", Fault(() => Admin(m => { m.UpdateUser(user); return 0; })).Message);
        }

        [Fact]
        public void UnlockingLetsALockedUserSignInAgain()
        {
            string name = TestDirectory.Unique("u");
            string guid = Admin(m => m.AddUser(NewUser(name)));
            // Five wrong passwords in a row lock the account.
            for (int i = 0; i < 5; i++)
                Assert.Throws<FaultException<GFIDSError>>(() => SignIn(name, "wrong"));
            Assert.True(Admin(m => m.GetUser(guid)).IsLocked);

            Admin(m => { m.UnlockAccount(guid); return 0; });
            Assert.False(Admin(m => m.GetUser(guid)).IsLocked);
            Assert.True(SignIn(name, Password).Identity.IsAuthenticated);
        }

        [Fact]
        public void GroupsAreCreatedListedUpdatedAndDeleted()
        {
            string name = TestDirectory.Unique("grp");
            string guid = Admin(m => m.AddGroup(new Group { Name = name, DisplayName = "Sales", EmailAddress = "s@x.local", ProxyAddresses = new List<string> { "t@x.local" } }));
            Assert.Equal(new[] { guid }, Admin(m => m.GetAllGroups(name)).Select(g => g.ObjectGuid));
            // The administrators group already exists in every directory, with this display name.
            Assert.Contains(Admin(m => m.GetAllGroups("")), g => g.Name == "LANDETROAdministrators" && g.DisplayName == "LANDETRO Administrators");

            Group group = Admin(m => m.GetGroup(guid));
            Assert.Equal(new[] { "t@x.local" }, group.ProxyAddresses);
            // The name itself can be changed; the group keeps its guid.
            group.Name = name + "x";
            group.Description = "changed";
            Admin(m => { m.UpdateGroup(group); return 0; });
            Group updated = Admin(m => m.GetGroup(guid));
            Assert.Equal(name + "x", updated.Name);
            Assert.Equal("changed", updated.Description);

            Admin(m => { m.DeleteGroup(guid); return 0; });
            Assert.Null(Admin(m => m.GetGroup(guid)));
        }

        [Fact]
        public void MembersAreAddedListedAndRemoved()
        {
            string parent = Admin(m => m.AddGroup(new Group { Name = TestDirectory.Unique("p"), DisplayName = "P" }));
            string child = Admin(m => m.AddGroup(new Group { Name = TestDirectory.Unique("c"), DisplayName = "C" }));
            string user = Admin(m => m.AddUser(NewUser(TestDirectory.Unique("u"))));
            Admin(m => { m.AddItemToGroup(user, parent); m.AddItemToGroup(child, parent); m.AddItemToGroup(user, parent); return 0; });

            List<LANDETROEntry> items = Admin(m => m.GetAllItemsInGroup(parent));
            Assert.Equal(2, items.Count);
            Assert.Contains(items, e => e is Group && e.ObjectGuid == child);
            // Only users are listed here, not the nested group.
            Assert.Equal(new[] { user }, Admin(m => m.GetAllUsersInGroup(parent)).Select(u => u.ObjectGuid));
            // A group's own memberships are read through the same call as a user's.
            Assert.Equal(new[] { parent }, Admin(m => m.GetAllGroupsForUser(child)).Select(g => g.ObjectGuid));

            Admin(m => { m.RemoveItemFromGroup(user, parent); return 0; });
            Assert.Empty(Admin(m => m.GetAllUsersInGroup(parent)));
            Assert.Empty(Admin(m => m.GetAllGroupsForUser(user)));
        }

        [Fact]
        public void PasswordsAreResetWithTheOldOneOrElevatedButNotWeak()
        {
            string name = TestDirectory.Unique("u");
            Admin(m => m.AddUser(NewUser(name, mustChange: true)));
            // Built from the credentials without signing in. A must-change user cannot sign in,
            // but may still reset with the old password this way.
            GFIDSPrincipal self = new GFIDSPrincipal(new GFIDSIdentity(name, Password));

            // A wrong old password gives false, not a fault.
            Assert.False(As(self, m => m.ResetPassword(name, "wrong", "NewPassw0rd")));
            // "Sh0rt" has five characters; each failed rule has its own error name.
            Assert.Equal("TooShort", Fault(() => As(self, m => m.ResetPassword(name, Password, "Sh0rt"))).Message);
            Assert.Equal("RequiresUpper", Fault(() => As(self, m => m.ResetPassword(name, Password, "newpassw0rd"))).Message);
            Assert.True(As(self, m => m.ResetPassword(name, Password, "NewPassw0rd")));
            // Sign-in now works, so the reset also cleared the must-change flag.
            Assert.True(SignIn(name, "NewPassw0rd").Identity.IsAuthenticated);

            // An elevated reset needs no old password, but the strength rules still apply.
            Assert.True(Admin(m => m.ResetPasswordElevated(name, "Other0Passw")));
            Assert.True(SignIn(name, "Other0Passw").Identity.IsAuthenticated);
            Assert.Equal("TooWeak", Fault(() => Admin(m => m.ResetPasswordElevated(name, "NoDigitsHere"))).Message);
        }

        [Fact]
        public void ANonAdministratorMayReadButNotWrite()
        {
            string name = TestDirectory.Unique("u");
            string guid = Admin(m => m.AddUser(NewUser(name)));
            GFIDSPrincipal user = SignIn(name, Password);

            Assert.NotEmpty(As(user, m => m.GetAllGroups("")));
            Assert.Equal("AccessDenied", Fault(() => As(user, m => m.AddGroup(new Group { Name = TestDirectory.Unique("g"), DisplayName = "G" }))).Message);
            Assert.Equal("AccessDenied", Fault(() => As(user, m => m.ResetPasswordElevated(name, "NewPassw0rd"))).Message);

            User own = As(user, m => m.GetUser(guid));
            own.DisplayName = "Mine";
            // A non-administrator may update their own user.
            As(user, m => { m.UpdateUser(own); return 0; });
            Assert.Equal("Mine", Admin(m => m.GetUser(guid)).DisplayName);

            // With no principal the client sends no identity, and even reads are refused.
            Thread.CurrentPrincipal = null;
            using (WCFClient<IManagement> guest = new WCFClient<IManagement>(AuthenticationType.User))
                Assert.Equal("AccessDenied", Fault(() => guest.Client.GetAllGroups("")).Message);
        }
    }
}
