using System;
using System.IO;
using System.Web;
using System.Web.Hosting;
using System.Web.SessionState;
using LANDETRO.Common.WCF.Base;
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
        }

        /// <summary>
        /// A request context of the web app, as the gateway needs one.
        /// </summary>
        public HttpContext EnterRequest(params HttpCookie[] cookies)
        {
            AppDomain.CurrentDomain.SetData(".appPath", AppFolder + Path.DirectorySeparatorChar);
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            HttpContext context = new HttpContext(new SimpleWorkerRequest("/", AppFolder + Path.DirectorySeparatorChar, string.Empty, string.Empty, new StringWriter()));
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
    }

    [CollectionDefinition("Service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }
}
