using System;
using System.Collections.ObjectModel;
using System.DirectoryServices;
using System.IdentityModel.Policy;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
using LANDETRO.Directory.API;
using LANDETRO.Directory.Data;
using LANDETRO.Directory.Security;
using LANDETRO.Directory.UI.Gateway;
using LANDETRO.Directory.UI.Gateway.Communication;
using LANDETRO.Directory.WCF;
using Xunit;
using static LANDETRO.Tests.ServiceFixture;

namespace LANDETRO.Tests
{
    [Collection("Service")]
    public class SecurityServiceTests
    {
        const string Password = "Passw0rd!x";
        readonly ServiceFixture service;

        public SecurityServiceTests(ServiceFixture service)
        {
            this.service = service;
        }

        /// <summary>
        /// The caller is the thread's current principal.
        /// </summary>
        static bool Validate(string name, string password)
        {
            using (WCFClient<ISecurity> client = new WCFClient<ISecurity>(AuthenticationType.User))
                return client.Client.ValidateCredentials(name, password);
        }

        static LANDETRODirectoryError Refusal(Action action)
        {
            // Sign-in refusals come as GFIDSError faults, not as the LANDETRODirectoryException
            // faults of refused operations.
            return Assert.Throws<FaultException<GFIDSError>>(action).Detail.DirectoryError;
        }

        [Fact]
        public void SignInGivesAPrincipalWhoseIdentityIsAcceptedOnTheNextCall()
        {
            string name = TestDirectory.AddUser(Password);
            GFIDSPrincipal principal = SignIn(name, Password);
            GFIDSIdentity identity = (GFIDSIdentity)principal.Identity;
            Assert.True(identity.IsAuthenticated);
            // 32 characters, the length of a guid written without hyphens.
            Assert.Equal(32, identity.Guid.Length);
            Assert.False(principal.IsInRole("LANDETROAdministrator"));

            Thread.CurrentPrincipal = principal;
            // A signed-in caller gets false for a wrong password, not a fault.
            Assert.True(Validate(name, Password));
            Assert.False(Validate(name, "wrong"));
            using (WCFClient<ISecurity> client = new WCFClient<ISecurity>(AuthenticationType.User))
                Assert.Equal("Bad user name and/or password", Assert.Throws<FaultException<LANDETRODirectoryException>>(() => client.Client.Authenticate(name, "wrong")).Message);

            new LANDETRO.Common.Utilities.ADHelper(TestDirectory.LdapRoot).AddMemberToGroup(TestDirectory.AdminsPath, "CN=" + name + ",CN=LANDETROUsers," + TestDirectory.BaseDN);
            // Roles are read at sign-in, so a fresh sign-in is needed to see the new membership.
            Assert.True(SignIn(name, Password).IsInRole("LANDETROAdministrator"));
        }

        [Fact]
        public void WrongPasswordsUnknownAndLockedUsersAreRefused()
        {
            string name = TestDirectory.AddUser(Password);
            Assert.Equal(LANDETRODirectoryError.DSSaltUserNotFound, Refusal(() => SignIn(name, "wrong")));
            // A wrong password and an unknown user give the same error.
            Assert.Equal(LANDETRODirectoryError.DSSaltUserNotFound, Refusal(() => SignIn("nobody" + name, Password)));

            for (int i = 0; i < 4; i++)
                Refusal(() => SignIn(name, "wrong"));
            Assert.Equal(LANDETRODirectoryError.DSSaltUserNotFound, Refusal(() => SignIn(name, Password)));
        }

        [Fact]
        public void AMustChangeUserReachesAuthenticateAndTheGatewayReportsIt()
        {
            string name = TestDirectory.AddUser(Password, mustChange: true);
            Assert.Equal("UserPasswordMustBeChanged", Assert.Throws<FaultException<LANDETRODirectoryException>>(() => SignIn(name, Password)).Detail.Message);

            service.EnterRequest();
            Assert.Equal(AuthResult.UserPasswordMustBeChanged, AuthenticationSecurity.AuthenticateUser(name, Password, false));
            Assert.Equal(AuthResult.Error, AuthenticationSecurity.AuthenticateUser(name, "wrong", false));
        }

        [Fact]
        public void ExpiredAndOutdatedIdentitiesAreRefused()
        {
            string name = TestDirectory.AddUser(Password);
            GFIDSPrincipal principal = SignIn(name, Password);
            Thread.CurrentPrincipal = principal;
            // Makes sure the password set below falls after the identity's creation time.
            Thread.Sleep(20);
            using (DirectoryEntry entry = TestDirectory.User(name))
                entry.Invoke("SetPassword", LANDETRO.Directory.Base.Secure.SecurePassword(Password, name));
            Assert.Equal(LANDETRODirectoryError.DSPasswordChanged, Refusal(() => Validate(name, Password)));

            principal = SignIn(name, Password);
            // Backdating by 31 minutes puts the identity past the age the service accepts. The
            // field name must stay in step with GFIDSIdentity.
            typeof(GFIDSIdentity).GetField("createdDate", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(principal.Identity, DateTime.Now.AddMinutes(-31));
            Thread.CurrentPrincipal = principal;
            Assert.Equal(LANDETRODirectoryError.DSIdentityExpired, Refusal(() => Validate(name, Password)));
        }

        [Fact]
        public void IdentityHeadersAreReadInTheFirstPlaceToo()
        {
            string name = TestDirectory.AddUser(Password);
            // A FormsIdentity header carries the whole identity; a WindowsIdentity header carries
            // only a name.
            foreach (MessageHeader header in new[] { MessageHeader.CreateHeader("FormsIdentity", "http://www.landetro.com", new GFIDSIdentity(name, Password)),
                                                     MessageHeader.CreateHeader("WindowsIdentity", "http://www.landetro.com", name) })
            {
                Message message = Message.CreateMessage(MessageVersion.Soap11, (string)null);
                message.Headers.Add(header);
                // The header sits at index 0, the case this test covers.
                Assert.Equal(0, message.Headers.FindHeader(header.Name, header.Namespace));
                // The manager puts the principal it builds into the message's "Principal"
                // property.
                service.Manager.Authenticate(null, null, ref message);
                Assert.Equal(name, ((System.Security.Principal.IPrincipal)message.Properties["Principal"]).Identity.Name);
            }
        }

        [Fact]
        public void WindowsCallersMustBeMachineAdministrators()
        {
            using (WCFClient<ISecurity> client = new WCFClient<ISecurity>(AuthenticationType.Windows))
                Assert.False(client.Client.ValidateCredentials("nobody", Password));

            Thread.CurrentPrincipal = null;
            using (WCFClient<ISecurity> client = new WCFClient<ISecurity>(AuthenticationType.User))
            using (new OperationContextScope((IContextChannel)client.Client))
            {
                // OperationContextScope lets this header travel on the channel's next call. The
                // service reads it as a Windows caller named "nobody", who is not a machine
                // administrator.
                OperationContext.Current.OutgoingMessageHeaders.Add(MessageHeader.CreateHeader("WindowsIdentity", "http://www.landetro.com", "nobody"));
                Assert.Equal(LANDETRODirectoryError.DSUserFoundNotAdmin, Refusal(() => client.Client.ValidateCredentials("nobody", Password)));
            }
        }
    }
}
