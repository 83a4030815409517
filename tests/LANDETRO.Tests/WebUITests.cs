/*
 * Checks the web front end's routing and sign-in against the shared service. Sign-in is tested two
 * ways: the forms cookie alone, and the cookie together with a principal cached for the session.
 * Rights are then tested as a reset by an ordinary user and a reset by an administrator. Each
 * request context comes from the fixture's EnterRequest, and Thread.CurrentPrincipal is cleared
 * between cases so no earlier sign-in carries over.
 */
using System;
using System.Threading;
using System.Web;
using System.Web.Routing;
using System.Web.Security;
using LANDETRO.Directory.Data;
using LANDETRO.Directory.UI;
using LANDETRO.Directory.UI.Gateway;
using Xunit;

namespace LANDETRO.Tests
{
    [Collection("Service")]
    public class WebUITests
    {
        const string Password = "Passw0rd!x";
        /// <summary>
        /// The ticket's user data holds the user name, this separator, then the password.
        /// </summary>
        const string CookieSeparator = "\\|/";
        readonly ServiceFixture service;

        public WebUITests(ServiceFixture service)
        {
            this.service = service;
        }

        [Fact]
        public void TheSiteOpensOnTheShell()
        {
            RouteCollection routes = new RouteCollection();
            RouteConfig.RegisterRoutes(routes);
            // A request with no path is routed to Users/Bootstrapper.
            RouteData route = routes.GetRouteData(new HttpContextWrapper(service.EnterRequest()));
            Assert.Equal("Users", route.Values["controller"]);
            Assert.Equal("Bootstrapper", route.Values["action"]);
        }

        static HttpCookie AuthCookie(string userData)
        {
            // The ticket is persistent and lasts one hour. Its name is fixed, because the user
            // comes from the user data.
            FormsAuthenticationTicket ticket = new FormsAuthenticationTicket(1, "ticket", DateTime.Now, DateTime.Now.AddHours(1), true, userData);
            return new HttpCookie(FormsAuthentication.FormsCookieName + "_LANDETRODirectory", FormsAuthentication.Encrypt(ticket));
        }

        [Fact]
        public void TheSignInCookieRestoresTheUser()
        {
            string name = TestDirectory.AddUser(Password);
            Thread.CurrentPrincipal = null;
            HttpContext context = service.EnterRequest(AuthCookie(name + CookieSeparator + Password));
            Assert.True(AuthenticationSecurity.AutoAuthenticateUser(new HttpContextWrapper(context)));
            Assert.Equal(name, AuthenticationSecurity.LoggedInUserName);

            GFIDSPrincipal cached = (GFIDSPrincipal)Thread.CurrentPrincipal;
            Thread.CurrentPrincipal = null;
            context = service.EnterRequest(AuthCookie(name));
            // The cache key is the user name, "_", and the session ID. A principal stored under it
            // lets a cookie without a password sign in, and the same object is restored.
            context.Cache[name + "_" + context.Session.SessionID] = cached;
            Assert.True(AuthenticationSecurity.AutoAuthenticateUser(new HttpContextWrapper(context)));
            Assert.Same(cached, Thread.CurrentPrincipal);

            context.Cache.Remove(name + "_" + context.Session.SessionID);
            Thread.CurrentPrincipal = null;
            // Once the cache entry is removed, the same password-less cookie no longer signs in.
            Assert.False(AuthenticationSecurity.AutoAuthenticateUser(new HttpContextWrapper(service.EnterRequest(AuthCookie(name)))));
            Assert.False(AuthenticationSecurity.AutoAuthenticateUser(new HttpContextWrapper(service.EnterRequest(AuthCookie(name + CookieSeparator + "wrong")))), "wrong password");
            // The principal is cleared again so the no-cookie case cannot pass on an identity left
            // by the earlier steps.
            Thread.CurrentPrincipal = null;
            Assert.False(AuthenticationSecurity.AutoAuthenticateUser(new HttpContextWrapper(service.EnterRequest())), "no cookie");
        }

        [Fact]
        public void AdministratorsResetAnyPasswordOthersOnlyTheirOwn()
        {
            string admin = TestDirectory.AddUser(Password);
            // The first user is made an administrator by adding its entry under the users
            // container to the administrators' group.
            new LANDETRO.Common.Utilities.ADHelper(TestDirectory.LdapRoot).AddMemberToGroup(TestDirectory.AdminsPath, "CN=" + admin + ",CN=LANDETROUsers," + TestDirectory.BaseDN);
            string user = TestDirectory.AddUser(Password);
            service.EnterRequest();
            AuthenticationSecurity security = new AuthenticationSecurity();

            Assert.Equal(AuthResult.Authenticated, AuthenticationSecurity.AuthenticateUser(user, Password, false));
            // While signed in as the ordinary user, resetting the administrator's password is
            // refused even though the correct old password is given. Resetting one's own password
            // with the old password is allowed.
            Assert.False(security.ResetCredentials(new Credentials { username = admin, oldPassword = Password, password = "Other0Passw" }));
            Assert.True(security.ValidateCredentials(new Credentials { username = user, password = Password }));
            Assert.True(security.ResetCredentials(new Credentials { username = user, oldPassword = Password, password = "Own0Passw1" }));

            Assert.Equal(AuthResult.Authenticated, AuthenticationSecurity.AuthenticateUser(admin, Password, false));
            Assert.True(AuthenticationSecurity.IsUserAdmin);
            // Signed in as administrator, a reset needs no old password, and the new password then
            // signs the user in.
            Assert.True(security.ResetCredentials(new Credentials { username = user, password = "Reset0Passw" }));
            Assert.Equal(AuthResult.Authenticated, AuthenticationSecurity.AuthenticateUser(user, "Reset0Passw", false));
        }
    }
}
