/*
 * Round-trips the server and client WCF settings files and checks the static numbered tables of
 * authentication and authorization methods. It also drives identity expiry and principal roles by
 * setting private fields through reflection. The method tables are static, so entries added here
 * stay for the rest of the test process.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using LANDETRO.Common.WCF.Base;
using Xunit;

namespace LANDETRO.Tests
{
    public class CommonWCFBaseTests
    {
        [Fact]
        public void SettingsFilesReadBackWhatWasWritten()
        {
            string path = Path.GetTempFileName();
            WCFSettings settings = new WCFSettings { AppName = "App", AppPort = 61000 };
            // The final true argument is read back as IdleTimeoutInfinite.
            settings.WCFServices.Add(new WCFService("lib.dll", "Svc", "contract.dll", "IContract", "net.tcp://localhost:1/x", true));
            WCFSettings.Write(settings, path);
            WCFSettings read = WCFSettings.Read(path);
            Assert.Equal(61000, read.AppPort);
            Assert.Equal("IContract", read.WCFServices[0].ContractName);
            Assert.True(read.WCFServices[0].IdleTimeoutInfinite);

            WCFClientSettings client = new WCFClientSettings { AuthenticationType = AuthenticationMethod.LANDETROWindows };
            client.WCFServices.Add(new WCFServiceEndPoint("ISecurity", "net.tcp://localhost:2/s"));
            WCFClientSettings.Write(client, path);
            WCFClientSettings readClient = WCFClientSettings.Read(path);
            Assert.Equal(AuthenticationMethod.LANDETROWindows, readClient.AuthenticationType);
            // OperationTimeoutMinutes is never set here, yet it reads back as 5 after the write
            // and read.
            Assert.Equal(5, readClient.OperationTimeoutMinutes);
            Assert.Equal("net.tcp://localhost:2/s", readClient.WCFServices[0].EndPoint);

            // Malformed XML surfaces as a WCFException carrying SettingsLoadFailed.
            File.WriteAllText(path, "<broken");
            Assert.Equal(WCFError.SettingsLoadFailed, Assert.Throws<WCFException>(() => WCFClientSettings.Read(path)).Error);
        }

        [Fact]
        public void MethodTablesHoldTheEnumsAndKeepTheFirstOfAKey()
        {
            Assert.Equal("Forms", AuthenticationMethods.Values[1].Name);
            Assert.Equal("OTP", AuthorizationMethods.Values[4].Name);
            // Adding key 8 a second time leaves the first entry in place. Its third constructor
            // argument is what AuthenticationAssemblyName returns.
            AuthenticationMethods.Add(8, new AuthenticationDetails("Custom", "a.dll", "A.Manager"));
            AuthenticationMethods.Add(8, new AuthenticationDetails("Other"));
            Assert.Equal("A.Manager", AuthenticationMethods.Values[8].AuthenticationAssemblyName);
        }

        [Fact]
        public void IdentitiesExpireAndThenStopBeingAuthenticated()
        {
            FormsIdentity fresh = new FormsIdentity("ann", "pw");
            Assert.False(fresh.IsExpired);
            Assert.False(fresh.IsAuthenticated);

            // Moving the private creation time 31 minutes back is enough to expire the identity.
            typeof(ExpirableIdentity).GetField("createdDate", BindingFlags.NonPublic | BindingFlags.Instance)
                .SetValue(fresh, System.DateTime.Now.AddMinutes(-31));
            // Even with the private flag forced to true, an expired identity reports itself as not
            // authenticated.
            typeof(FormsIdentity).GetField("isAuthenticated", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(fresh, true);
            Assert.True(fresh.IsExpired);
            Assert.False(fresh.IsAuthenticated);
        }

        [Fact]
        public void PrincipalIsInItsRolesOnly()
        {
            LANDETROPrincipal principal = new LANDETROPrincipal(new FormsIdentity("ann", "pw"), new List<string> { "Admin" });
            Assert.True(principal.IsInRole("Admin"));
            // Role names match case-sensitively, and a null role list means no roles at all.
            Assert.False(principal.IsInRole("admin"));
            Assert.False(new LANDETROPrincipal(new FormsIdentity("ann", "pw"), null).IsInRole("Admin"));
        }
    }
}
