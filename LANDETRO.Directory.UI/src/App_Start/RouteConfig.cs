/*
 * Registers the MVC routes and the global error filter: "/" reaches UsersController.Bootstrapper,
 * and "/Account/Logon" reaches AccountController.Logon.
 */
using System.Web.Mvc;
using System.Web.Routing;

namespace LANDETRO.Directory.UI
{
    public class RouteConfig
    {
        public static void RegisterRoutes(RouteCollection routes)
        {
            // Requests for .axd handlers bypass MVC routing.
            routes.IgnoreRoute("{resource}.axd/{*pathInfo}");

            routes.MapRoute(
                name: "Default",
                url: "{controller}/{action}/{id}",
                defaults: new { controller = "Users", action = "Bootstrapper", id = UrlParameter.Optional });
        }
    }

    public class FilterConfig
    {
        public static void RegisterGlobalFilters(GlobalFilterCollection filters)
        {
            filters.Add(new HandleErrorAttribute());
        }
    }
}
