/*
 * Configures the application at startup by registering MVC areas, the Web API configuration,
 * global MVC filters and then the route table. It also holds a per-request authentication hook and
 * an empty session-start handler.
 */
using System;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using System.Web.Http;

namespace LANDETRO.Directory.UI
{
    public class MvcApplication : System.Web.HttpApplication
    {
        protected void Application_Start()
        {
            AreaRegistration.RegisterAllAreas();
            WebApiConfig.Register(GlobalConfiguration.Configuration);
            FilterConfig.RegisterGlobalFilters(GlobalFilters.Filters);
            RouteConfig.RegisterRoutes(RouteTable.Routes);
        }

        protected void Application_AuthenticateRequest(object sender, EventArgs e)
        {
            Context.SkipAuthorization = true;
        }

        protected void Session_Start()
        {
        }
    }
}
