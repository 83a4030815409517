using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Helpers;
using System.Web.Mvc;
using System.Web.Routing;
using LANDETRO.Directory.API;
using LANDETRO.Directory.Data;
using LANDETRO.Directory.UI.Gateway;
using LANDETRO.Directory.WCF;

namespace LANDETRO.Tests
{
    /// <summary>
    /// Runs the UI's controllers in a request of a signed-in user, with or without the anti-forgery
    /// header that the pages send.
    /// </summary>
    public class PageHarness
    {
        /// <summary>
        /// Must match the password the tests sign in with.
        /// </summary>
        public const string Password = "Passw0rd!x";
        readonly ServiceFixture service;

        public PageHarness(ServiceFixture service)
        {
            this.service = service;
        }

        public void SignIn(string name)
        {
            // The gateway needs a current request context before it can sign in.
            service.EnterRequest();
            AuthResult result = AuthenticationSecurity.AuthenticateUser(name, Password, false);
            // Any result other than Authenticated stops the test here, not at a later page call.
            if (result != AuthResult.Authenticated)
                throw new InvalidOperationException("sign-in failed: " + result);
        }

        /// <summary>
        /// A new administrator, signed in.
        /// </summary>
        public string SignInAdmin()
        {
            string name = TestDirectory.AddUser(Password);
            // The membership is written straight to the directory before sign-in, because the role
            // is read at sign-in.
            new LANDETRO.Common.Utilities.ADHelper(TestDirectory.LdapRoot).AddMemberToGroup(TestDirectory.AdminsPath, "CN=" + name + ",CN=LANDETROUsers," + TestDirectory.BaseDN);
            SignIn(name);
            return name;
        }

        public T Controller<T>(bool antiForgery = true) where T : Controller, new()
        {
            var principal = Thread.CurrentPrincipal;
            HttpContext context = service.EnterRequest();
            // Anti-forgery tokens are bound to the current user, so User is set before they are
            // made.
            context.User = principal;
            if (antiForgery)
            {
                string cookieToken, formToken;
                AntiForgery.GetTokens(null, out cookieToken, out formToken);
                // A second request carries the form token as a header and the cookie token as a
                // cookie, as the pages send them. It starts with no user, so User is set again.
                context = service.EnterRequest(new[] { "__RequestVerificationToken", formToken }, new HttpCookie(AntiForgeryConfig.CookieName, cookieToken));
                context.User = principal;
            }
            Thread.CurrentPrincipal = principal;
            T controller = new T();
            controller.ControllerContext = new ControllerContext(new HttpContextWrapper(context), new RouteData(), controller);
            return controller;
        }

        public static object Data(ActionResult result)
        {
            // Throws if the action returned anything but a JsonResult.
            return ((JsonResult)result).Data;
        }

        public static HttpPostedFileBase File(string name, string content)
        {
            return new PostedFile(name, content);
        }

        /// <summary>
        /// Only FileName and InputStream are provided; the other members keep the base class
        /// behaviour of throwing.
        /// </summary>
        class PostedFile : HttpPostedFileBase
        {
            readonly string name;
            readonly Stream stream;

            public PostedFile(string name, string content)
            {
                this.name = name;
                // UTF-8 without a byte order mark.
                stream = new MemoryStream(Encoding.UTF8.GetBytes(content));
            }

            public override string FileName { get { return name; } }
            public override Stream InputStream { get { return stream; } }
        }

        /// <summary>
        /// Leaves the given user the only user of LANDETROAdministrators.
        /// </summary>
        public static string OnlyAdministrator(string userGuid)
        {
            // Only users are removed, so nested groups stay members. The change lasts for the
            // later tests sharing this service.
            string admins = ServiceFixture.ClearAdministrators();
            ServiceFixture.Admin(m => m.AddItemToGroup(userGuid, admins));
            return admins;
        }
    }
}
