/*
 * Runs the directory code against the test LDAP directory: ADHelper provisioning and lookups, the
 * mapping of account attributes to Person flags, and sign-in outcomes reported as fault error
 * codes. It also covers lockout after repeated failures and forms binds. Each test makes its own
 * users through TestDirectory.AddUser, and the Fault helper turns an expected fault into its error
 * value.
 */
using System;
using System.DirectoryServices;
using System.ServiceModel;
using LANDETRO.Common.Authentication;
using LANDETRO.Common.DirectoryElements;
using LANDETRO.Common.Utilities;
using LANDETRO.Directory.Data;
using LANDETRO.Directory.Security;
using Xunit;

namespace LANDETRO.Tests
{
    [Collection("Service")]
    public class DirectoryTests
    {
        const string Password = "Passw0rd!x";

        public DirectoryTests()
        {
            // xUnit builds a new instance for each test, so this runs before every test.
            TestDirectory.Use();
        }

        [Fact]
        public void ADHelperProvisionsAndRemovesObjects()
        {
            ADHelper helper = new ADHelper(TestDirectory.LdapRoot + TestDirectory.BaseDN);
            Assert.Equal("DC=landetro,DC=local", new ADHelper("LDAP://localhost:389").GetDefaultNamingContext());

            string ou = "OU" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // A random OU name gives each run its own subtree, which the test deletes at the end.
            Assert.True(helper.CreateObject(ou, "test unit", "organizationalUnit", null));
            string ouPath = TestDirectory.LdapRoot + "OU=" + ou + "," + TestDirectory.BaseDN;
            Assert.True(helper.CreateObject("Staff", "staff", ouPath, "group", "Staff"));
            // Creating the same group again still reports true, while creating a user this way
            // reports false.
            Assert.True(helper.CreateObject("Staff", "staff", ouPath, "group", "Staff"));
            Assert.False(helper.CreateObject("x", "x", ouPath, "user", "x"));

            bool existed;
            Assert.True(helper.AddUser("ann", "ann@landetro.local", "Secret1!", ouPath, true, out existed));
            Assert.False(existed);
            // A second AddUser for the same name sets existed to true.
            helper.AddUser("ann", "ann@landetro.local", "Secret1!", ouPath, true, out existed);
            Assert.True(existed);

            string groupPath = TestDirectory.LdapRoot + "CN=Staff,OU=" + ou + "," + TestDirectory.BaseDN;
            string annDn = "CN=ann,OU=" + ou + "," + TestDirectory.BaseDN;
            Assert.False(helper.IsGroupMember(groupPath, annDn));
            // Membership is added and tested by distinguished name against the group's LDAP path.
            helper.AddMemberToGroup(groupPath, annDn);
            Assert.True(helper.IsGroupMember(groupPath, annDn));
            Guid guid = helper.GetObjectGuid(TestDirectory.LdapRoot + annDn);
            Assert.NotEqual(Guid.Empty, guid);

            // Deleting the OU also removes the user inside it, so the GUID lookup then throws.
            Assert.True(helper.DeleteObject(ouPath));
            Assert.Throws<DirectoryServicesCOMException>(() => helper.GetObjectGuid(TestDirectory.LdapRoot + annDn));
        }

        [Fact]
        public void ConvertToUserReadsFlagsFromTheAccountState()
        {
            string name = TestDirectory.AddUser(Password, mustChange: true);
            using (DirectoryEntry entry = TestDirectory.User(name))
            {
                Person person = entry.ConvertToUser();
                Assert.Equal(name, person.UserName);
                Assert.True(person.PasswordMustBeChanged);
                Assert.False(person.IsLocked);
                // No password-set time is read back for a user who must change the password, so
                // GetLastPwdSet gives DateTime.MinValue.
                Assert.Equal(DateTime.MinValue, entry.GetLastPwdSet());
                // The object GUID is held as a 32-character string.
                Assert.Equal(32, person.ObjectGuid.Length);

                // pwdLastSet and lockoutTime are FILETIME values. A password set 200 days ago
                // counts as expired and a lockout time of now counts as locked. A non-zero
                // pwdLastSet clears the must-change flag.
                entry.Properties["pwdLastSet"].Value = DateTime.UtcNow.AddDays(-200).ToFileTimeUtc();
                entry.Properties["lockoutTime"].Value = DateTime.UtcNow.ToFileTimeUtc();
                entry.CommitChanges();
                person = entry.ConvertToUser();
                Assert.True(person.IsExpired);
                Assert.True(person.IsLocked);
                Assert.False(person.PasswordMustBeChanged);
                Assert.True(entry.GetLastPwdSet() < DateTime.Now.AddDays(-199));

                // 512 is a normal account and 0x10000 marks the password as never expiring, so the
                // 200-day-old password no longer counts as expired. A lockoutTime of 0 unlocks the
                // account.
                entry.Properties["userAccountControl"].Value = 512 | 0x10000;
                entry.Properties["lockoutTime"].Value = 0;
                entry.CommitChanges();
                person = entry.ConvertToUser();
                Assert.False(person.IsExpired);
                Assert.False(person.IsLocked);
                Assert.True(person.PasswordNeverExpires);
            }
        }

        static LANDETRODirectoryError Fault(Action action)
        {
            // GetMessageEventLogID returns the numeric code that the cast maps onto
            // LANDETRODirectoryError.
            return (LANDETRODirectoryError)Assert.Throws<FaultException<LANDETRODirectoryException>>(action).Detail.GetMessageEventLogID();
        }

        [Fact]
        public void SignInAcceptsTheRightPasswordAndRefusesOthers()
        {
            Authentication authentication = new Authentication(TestDirectory.Settings);
            string name = TestDirectory.AddUser(Password);

            GFIDSPrincipal principal = authentication.Authenticate(name, Password);
            GFIDSIdentity identity = (GFIDSIdentity)principal.Identity;
            Assert.True(identity.IsAuthenticated);
            Assert.Equal(name, identity.Name);
            // A new user is not an administrator until added to the administrators group.
            Assert.False(principal.IsInRole("LANDETROAdministrator"));

            // Users made by TestDirectory live under CN=LANDETROUsers, and a second sign-in picks
            // up the new membership.
            new ADHelper(TestDirectory.LdapRoot).AddMemberToGroup(TestDirectory.AdminsPath, "CN=" + name + ",CN=LANDETROUsers," + TestDirectory.BaseDN);
            Assert.True(authentication.Authenticate(name, Password).IsInRole("LANDETROAdministrator"));

            Assert.Equal(LANDETRODirectoryError.BadUserNameAndOrPassword, Fault(() => authentication.Authenticate(name, "wrong")));
            // An unknown user yields null with no fault. ValidateCredentials reports each of these
            // cases as a bool.
            Assert.Null(authentication.Authenticate("nobody" + name, Password));
            Assert.True(authentication.ValidateCredentials(name, Password));
            Assert.False(authentication.ValidateCredentials(name, "wrong"));
            Assert.False(authentication.ValidateCredentials("nobody" + name, Password));
        }

        [Fact]
        public void RepeatedBadPasswordsLockTheAccount()
        {
            Authentication authentication = new Authentication(TestDirectory.Settings);
            string name = TestDirectory.AddUser(Password);
            // Five wrong passwords are enough to lock the account. After that even the right
            // password is refused with UserAccountLocked.
            for (int i = 0; i < 5; i++)
                Fault(() => authentication.Authenticate(name, "wrong"));
            Assert.Equal(LANDETRODirectoryError.UserAccountLocked, Fault(() => authentication.Authenticate(name, Password)));
        }

        [Fact]
        public void MustChangeAndExpiredPasswordsAreReportedAsSuchButStillValidate()
        {
            Authentication authentication = new Authentication(TestDirectory.Settings);
            string mustChange = TestDirectory.AddUser(Password, mustChange: true);
            // The right password is refused with the must-change code and a wrong one with the
            // ordinary bad-password code. ValidateCredentials still accepts the right one.
            Assert.Equal(LANDETRODirectoryError.UserPasswordMustBeChanged, Fault(() => authentication.Authenticate(mustChange, Password)));
            Assert.Equal(LANDETRODirectoryError.BadUserNameAndOrPassword, Fault(() => authentication.Authenticate(mustChange, "wrong")));
            Assert.True(authentication.ValidateCredentials(mustChange, Password));

            string expired = TestDirectory.AddUser(Password);
            using (DirectoryEntry entry = TestDirectory.User(expired))
            {
                entry.Properties["pwdLastSet"].Value = DateTime.UtcNow.AddDays(-200).ToFileTimeUtc();
                entry.CommitChanges();
            }
            // A password set 200 days ago behaves the same way: sign-in reports ExpiredPassword,
            // but validation succeeds.
            Assert.Equal(LANDETRODirectoryError.ExpiredPassword, Fault(() => authentication.Authenticate(expired, Password)));
            Assert.True(authentication.ValidateCredentials(expired, Password));
        }

        [Fact]
        public void FormsAuthenticationBindsThroughTheGlobalCatalog()
        {
            string name = TestDirectory.AddUser(Password);
            ADFormsAuthentication forms = new ADFormsAuthentication();
            // Authenticate expects the password in the form Secure.SecurePassword builds from it
            // and the user name. A plain password fails the bind.
            forms.Authenticate(name, LANDETRO.Directory.Base.Secure.SecurePassword(Password, name));
            Assert.Throws<DirectoryServicesCOMException>(() => forms.Authenticate(name, Password));

            // ResolveUser needs the DOMAIN\name form. An unknown user gives null, and a name with
            // no domain part throws ApplicationException.
            Assert.Equal(name, forms.ResolveUser("LANDETRO\\" + name).UserName);
            Assert.Null(forms.ResolveUser("LANDETRO\\nobody" + name));
            Assert.Throws<ApplicationException>(() => forms.ResolveUser(name));
        }
    }
}
