using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web;
using System.Web.Hosting;
using System.Web.SessionState;
using LANDETRO.Common.WCF.Base;
using LANDETRO.Directory.API;
using LANDETRO.Directory.Data;
using LANDETRO.Directory.Service;
using LANDETRO.Directory.WCF;
using Xunit;

namespace LANDETRO.Tests
{
    /// <summary>
    /// The directory service started in process, as its host starts it, on the test ports of
    /// App.config; clients find it through a web app folder of their own.
    /// </summary>
    public class ServiceFixture : IDisposable
    {
        readonly PluginHost host = new PluginHost();

        public string AppFolder { get; private set; }

        /// <summary>
        /// An authentication manager of the services, made from this process's settings as theirs are.
        /// </summary>
        public LANDETRO.Directory.Security.LANDETROAuthenticationManager Manager { get; private set; }

        public ServiceFixture()
        {
            TestDirectory.Use();
            System.IO.Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            AppFolder = Path.Combine(Path.GetTempPath(), "landetro-app-" + Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(Path.Combine(AppFolder, "Settings"));
            WCFClientSettings settings = new WCFClientSettings { AuthenticationType = AuthenticationMethod.Forms };
            settings.WCFServices.Add(new WCFServiceEndPoint("ISecurity", "net.tcp://localhost:58201/DSSecurity"));
            settings.WCFServices.Add(new WCFServiceEndPoint("IManagement", "net.tcp://localhost:58202/DSManagement"));
            WCFClientSettings.Write(settings, Path.Combine(AppFolder, "Settings", "WCFClientSettings.xml"));
            WCFEnvironment.ClientSettingsPath = Path.Combine(AppFolder, "Settings");
            Assert.True(host.Start());

            // The services make their instances on their first calls, from this process's settings:
            // make them now, before a request context turns this process into the web app.
            using (WCFClient<ISecurity> security = new WCFClient<ISecurity>(AuthenticationType.Windows))
                security.Client.ValidateCredentials("nobody", "none");
            using (WCFClient<IManagement> management = new WCFClient<IManagement>(AuthenticationType.Windows))
                management.Client.GetAllGroups(string.Empty);
            Manager = new LANDETRO.Directory.Security.LANDETROAuthenticationManager("Tests");
        }

        /// <summary>
        /// A request context of the web app, as the gateway needs one.
        /// </summary>
        public HttpContext EnterRequest(params HttpCookie[] cookies)
        {
            return EnterRequest(null, cookies);
        }

        /// <summary>
        /// A request context with the given extra request header.
        /// </summary>
        public HttpContext EnterRequest(string[] header, params HttpCookie[] cookies)
        {
            AppDomain.CurrentDomain.SetData(".appPath", AppFolder + Path.DirectorySeparatorChar);
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            HttpContext context = new HttpContext(new WorkerRequest(AppFolder + Path.DirectorySeparatorChar, header));
            foreach (HttpCookie cookie in cookies)
                context.Request.Cookies.Add(cookie);
            SessionStateUtility.AddHttpSessionStateToContext(context, new HttpSessionStateContainer(Guid.NewGuid().ToString("N"),
                new SessionStateItemCollection(), new HttpStaticObjectsCollection(), 20, true, HttpCookieMode.UseCookies, SessionStateMode.InProc, false));
            HttpContext.Current = context;
            return context;
        }

        public void Dispose()
        {
            host.Stop();
        }

        /// <summary>
        /// Signs in through ISecurity as the gateway does: the credentials as the thread's identity.
        /// </summary>
        public static GFIDSPrincipal SignIn(string name, string password)
        {
            Thread.CurrentPrincipal = new GFIDSPrincipal(new GFIDSIdentity(name, password));
            using (WCFClient<ISecurity> client = new WCFClient<ISecurity>(AuthenticationType.User))
                return client.Client.Authenticate(name, password);
        }

        /// <summary>
        /// Calls the management service as the installation starter does: as this machine's administrator.
        /// </summary>
        public static T Admin<T>(Func<IManagement, T> call)
        {
            using (WCFClient<IManagement> client = new WCFClient<IManagement>(AuthenticationType.Windows))
                return call(client.Client);
        }

        public static void Admin(Action<IManagement> call)
        {
            Admin(m => { call(m); return 0; });
        }

        /// <summary>
        /// Empties LANDETROAdministrators of its users; its guid.
        /// </summary>
        public static string ClearAdministrators()
        {
            return Admin(m =>
            {
                string admins = m.GetAllGroups("LANDETROAdministrators").Single().ObjectGuid;
                foreach (User member in m.GetAllUsersInGroup(admins))
                    m.RemoveItemFromGroup(member.ObjectGuid, admins);
                return admins;
            });
        }
    }

    class WorkerRequest : SimpleWorkerRequest
    {
        readonly string[] header;

        public WorkerRequest(string appFolder, string[] header)
            : base("/", appFolder, string.Empty, string.Empty, new StringWriter())
        {
            this.header = header;
        }

        public override string[][] GetUnknownRequestHeaders()
        {
            return header == null ? new string[0][] : new[] { header };
        }

        public override string GetUnknownRequestHeader(string name)
        {
            return header != null && header[0] == name ? header[1] : null;
        }
    }

    [CollectionDefinition("Service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }
}
