using System;
using System.Threading;
using System.Web.Mvc;
using LANDETRO.Directory.UI.Gateway;

namespace LANDETRO.Directory.UI.Controllers
{
    /// <summary>
    /// Base of the UI's controllers: logging, and for each request the signed-in principal,
    /// restored before [Authorize] runs.
    /// </summary>
    public class BaseController : Controller
    {
        private readonly Logger logger = new Logger();

        protected override void OnAuthorization(AuthorizationContext filterContext)
        {
            // The thread may carry an earlier request's principal; start from this request's.
            Thread.CurrentPrincipal = HttpContext.User;
            if (AuthenticationSecurity.AutoAuthenticateUser(HttpContext))
            {
                HttpContext.User = Thread.CurrentPrincipal;
            }
            base.OnAuthorization(filterContext);
        }

        protected void LogError(string method, Exception ex)
        {
            logger.LogError(ex, GetType().Name + "." + method);
        }

        protected void LogError(string method, string message)
        {
            logger.LogError(GetType().Name + "." + method + ": " + message);
        }

        protected void LogError(string method, string message, Exception ex)
        {
            logger.LogError(ex, GetType().Name + "." + method + ": " + message);
        }

        protected void LogInfo(string message)
        {
            logger.LogInfo(GetType().Name + ": " + message);
        }
    }
}
