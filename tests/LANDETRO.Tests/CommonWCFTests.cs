/*
 * Hosts the example service through Program.Host and calls it through Program.Call with client
 * message inspectors. Each assertion reads the string returned by the operation or by the refusal.
 * Users are created in the test directory on each run under fresh names. Other tests call the
 * authentication managers and the security factory directly, and time the cross-process lock from
 * a second thread.
 */
using System;
using System.Collections.ObjectModel;
using System.IdentityModel.Policy;
using System.Security.Principal;
using System.ServiceModel.Channels;
using System.Diagnostics;
using System.Reflection;
using System.ServiceModel;
using System.Threading;
using LANDETRO.Common.Utilities;
using LANDETRO.Common.WCF;
using LANDETRO.Common.WCF.Base;
using LANDETRO.Example;
using Xunit;

namespace LANDETRO.Tests
{
    /// <summary>
    /// The common WCF authentication framework, hosted as the example hosts it.
    /// </summary>
    [Collection("Service")]
    public class CommonWCFTests
    {
        const string Password = "Plain0Passw";
        /// <summary>
        /// Each host configuration has its own fixed port. Every test closes its host in finally,
        /// so the port is free for the next one.
        /// </summary>
        static readonly Uri Forms = new Uri("net.tcp://localhost:58311/Forms");
        static readonly Uri Multiple = new Uri("net.tcp://localhost:58312/Multiple");

        /// <summary>
        /// Asking for the fixture makes xUnit supply the shared ServiceFixture instance to this
        /// class.
        /// </summary>
        public CommonWCFTests(ServiceFixture service)
        {
        }

        static string DirectoryUser()
        {
            // "f" plus eight hex digits of a new GUID keeps names unique. Whether the user already
            // existed is not checked.
            string name = "f" + Guid.NewGuid().ToString("N").Substring(0, 8);
            bool existed;
            new ADHelper(TestDirectory.LdapRoot).AddUser(name, name + "@landetro.local", Password, TestDirectory.UsersPath, out existed);
            return name;
        }

        static string Call(Uri address, string name, string password, CustomMessageInspector inspector)
        {
            // With SendUserIdentity the service reports this FormsIdentity. With a default
            // inspector it sees a WindowsIdentity instead, as the first test checks.
            Thread.CurrentPrincipal = new LANDETROPrincipal(new FormsIdentity(name, password));
            return Program.Call(address, inspector);
        }

        static FormsClientMessageInspector SendIdentity()
        {
            return new FormsClientMessageInspector { AuthenticationMode = Authentication.SendUserIdentity };
        }

        [Fact]
        public void FormsUsersReachTheOperationWithTheRightPasswordOnly()
        {
            string name = DirectoryUser();
            // Method 1 is Forms in the authentication table, so this host refuses a wrong
            // directory password.
            ServiceHost host = Program.Host(1, "Tests", Forms);
            try
            {
                Assert.Equal("FormsIdentity [" + name + "] authenticated=True", Call(Forms, name, Password, SendIdentity()));
                Assert.Equal("refused: FaultException<LANDETROCommonWCFException> AccountNameIncorrect", Call(Forms, name, "wrong", SendIdentity()));
                Assert.StartsWith("WindowsIdentity", Call(Forms, name, Password, new FormsClientMessageInspector()));

                FormsIdentity expired = new FormsIdentity(name, Password);
                typeof(ExpirableIdentity).GetField("createdDate", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(expired, DateTime.Now.AddMinutes(-31));
                Thread.CurrentPrincipal = new LANDETROPrincipal(expired);
                // The creation time is pushed back 31 minutes, so even the right password is
                // refused with IdentityExpired.
                Assert.Equal("refused: FaultException<LANDETROCommonWCFException> IdentityExpired", Program.Call(Forms, SendIdentity()));
            }
            finally
            {
                host.Close();
            }
        }

        [Fact]
        public void SeveralMethodsAreChosenByTheMethodHeader()
        {
            string name = DirectoryUser();
            // Method 3 picks the method from an AuthMethod header, as the third case in
            // IdentityHeadersAreReadInTheFirstPlaceToo shows with the value 1 standing for Forms.
            ServiceHost host = Program.Host(3, "Tests", Multiple);
            try
            {
                Assert.Equal("FormsIdentity [" + name + "] authenticated=True", Call(Multiple, name, Password, SendIdentity()));
                // A Windows inspector that sends its identity is refused on this host with
                // Unknown.
                Assert.Equal("refused: FaultException<LANDETROCommonWCFException> Unknown",
                    Call(Multiple, name, Password, new WindowsClientMessageInspector { AuthenticationMode = Authentication.SendUserIdentity }));
            }
            finally
            {
                host.Close();
            }
        }

        [Fact]
        public void IdentityHeadersAreReadInTheFirstPlaceToo()
        {
            string name = DirectoryUser();
            // Authenticate must return this same collection and leave the principal in the
            // message's Principal property.
            var policies = new ReadOnlyCollection<IAuthorizationPolicy>(new IAuthorizationPolicy[0]);
            MessageHeader forms = MessageHeader.CreateHeader("FormsIdentity", "http://www.vendor.example", new FormsIdentity(name, Password));
            // Method 1 reads a forms header, and method 2 a WindowsIdentity header carrying just
            // the name. Method 3 reads an AuthMethod header set to 1, followed by the forms
            // header.
            foreach (var test in new[] { Tuple.Create(1, new[] { forms }),
                                         Tuple.Create(2, new[] { MessageHeader.CreateHeader("WindowsIdentity", "http://www.vendor.example", name) }),
                                         Tuple.Create(3, new[] { MessageHeader.CreateHeader("AuthMethod", "http://www.vendor.example", 1), forms }) })
            {
                // A fresh message is built for each case, since headers are added to it and
                // Authenticate takes it by ref.
                Message message = Message.CreateMessage(MessageVersion.Soap11, (string)null);
                foreach (MessageHeader header in test.Item2)
                    message.Headers.Add(header);
                Assert.Same(policies, SecurityFactory.CreateAuthenticationManager(test.Item1, "Tests").Authenticate(policies, null, ref message));
                Assert.Equal(name, ((IPrincipal)message.Properties["Principal"]).Identity.Name);
            }
        }

        [Fact]
        public void OneTimePasswordsAreNotSupported()
        {
            // Authentication method 4 and authorization method 5 throw NotSupportedException,
            // while authorization method 3 yields exactly one policy.
            Assert.Throws<NotSupportedException>(() => SecurityFactory.CreateAuthenticationManager(4, "Tests"));
            Assert.Throws<NotSupportedException>(() => SecurityFactory.CreateAuthorizationPolicy(5));
            Assert.Single(SecurityFactory.CreateAuthorizationPolicy(3));
        }

        [Fact]
        public void TheLockWaitsWhileItIsHeld()
        {
            // A GUID in the name keeps runs and other processes from sharing the lock.
            string name = "LANDETRO.Tests." + Guid.NewGuid().ToString("N");
            Stopwatch watch = Stopwatch.StartNew();
            using (CrossProcessLockFactory.CreateCrossProcessLock(name))
                OtherThread(() => { using (CrossProcessLockFactory.CreateCrossProcessLock(TimeSpan.FromMilliseconds(300), name)) { } });
            Assert.True(watch.ElapsedMilliseconds >= 300);

            watch.Restart();
            // Once the lock is released, a five-second attempt must finish well under three
            // seconds.
            OtherThread(() => { using (CrossProcessLockFactory.CreateCrossProcessLock(TimeSpan.FromSeconds(5), name)) { } });
            Assert.True(watch.ElapsedMilliseconds < 3000);
        }

        static void OtherThread(ThreadStart work)
        {
            // Joining before returning makes the stopwatch cover the whole wait.
            Thread thread = new Thread(work);
            thread.Start();
            thread.Join();
        }
    }
}
