/*
 * Handles sign-in and password changes through AuthenticationSecurity and reports each outcome as
 * an AuthResult name. Views get it in ViewBag.Result, and ResetPassword returns it as a JSON
 * string, "OK" or "FAILED: ..." with a reason. When sign-in answers UserPasswordMustBeChanged, the
 * Logon view is flagged with ViewBag.ChangePassword. ChangePassword then sets the new password and
 * signs in by calling Logon itself. Errors are logged through BaseController and never escape an
 * action.
 */
using LANDETRO.Directory.UI.Gateway;
using LANDETRO.Directory.UI.Models.Resources;
using System;
using System.Web;
using System.Web.Helpers;
using System.Web.Mvc;
using System.Web.Security;

namespace LANDETRO.Directory.UI.Controllers
{
    /// <summary>
    /// Sign-in, the password change a new user must make, sign-out, and a signed-in user's password
    /// change.
    /// </summary>
    public class AccountController : BaseController
    {
        private const string CAT = "AccountController";
        /// <summary>
        /// Appended to the forms cookie name to name the extra cookie that Logout expires.
        /// </summary>
        private const string AuthCookieSuffix = "_LANDETRODirectory";

        [HttpGet]
        public ActionResult Logon()
        {
            return View("Logon", new Logon());
        }

        [HttpPost]
        public ActionResult Logon(string uname, string pwd, bool rememberMe = false)
        {
            try
            {
                AuthResult result = AuthenticationSecurity.AuthenticateUser(uname, pwd, rememberMe);
                // Only the user name and the result are logged, never the password.
                LogInfo(string.Format("Sign-in of [{0}]: {1}", uname, result));
                if (result == AuthResult.Authenticated)
                    return RedirectToAction("Bootstrapper", "Users");

                ViewBag.Result = result.ToString();
                ViewBag.Username = uname;
                // ChangePassword sets this flag on each of its own replies, so the change form
                // stays in play until it succeeds.
                if (result == AuthResult.UserPasswordMustBeChanged)
                    ViewBag.ChangePassword = true;
            }
            catch (Exception ex)
            {
                LogError("Logon()", ex);
                // Any failure is shown as the Error result in the same Logon view.
                ViewBag.Result = AuthResult.Error.ToString();
            }
            return View("Logon", new Logon());
        }

        /// <summary>
        /// The change of password that sign-in asked for, then the sign-in with the new password.
        /// </summary>
        [HttpPost]
        public ActionResult ChangePassword(string uname, string oldPwd, string newPwd, string verifyPwd)
        {
            ViewBag.Username = uname;
            ViewBag.ChangePassword = true;
            try
            {
                // The match is checked before any call to the service; a mismatch shows
                // "PasswordsDoNotMatch".
                if (newPwd != verifyPwd)
                {
                    ViewBag.Result = "PasswordsDoNotMatch";
                    return View("Logon", new Logon());
                }
                // There is no signed-in principal yet, so the thread principal is set from the
                // name and old password before ResetMyCredentials runs.
                AuthenticationSecurity.SetThreadPrincipalForInitialMethods(uname, oldPwd);
                if (!new AuthenticationSecurity().ResetMyCredentials(new Credentials { username = uname, oldPassword = oldPwd, password = newPwd }))
                {
                    ViewBag.Result = AuthResult.Invalid.ToString();
                    return View("Logon", new Logon());
                }
                // Signs in with the new password: success redirects to Users/Bootstrapper, and
                // failure renders Logon with ChangePassword still true.
                return Logon(uname, newPwd);
            }
            catch (Gateway.Communication.SecurityException se)
            {
                LogError("ChangePassword()", se);
                // The service's own error type is shown as the result, not the generic Error.
                ViewBag.Result = se.ErrorType.ToString();
            }
            catch (Exception ex)
            {
                LogError("ChangePassword()", ex);
                ViewBag.Result = AuthResult.Error.ToString();
            }
            return View("Logon", new Logon());
        }

        /// <summary>
        /// Ends the forms ticket, the cached principal and the session.
        /// </summary>
        public ActionResult Logout()
        {
            try
            {
                // The cached principal's key is the user name, "_" and the session id, so the key
                // must be built before Session.Abandon below.
                if (AuthenticationSecurity.IsGFIDSPrincipalSet())
                    HttpContext.Cache.Remove(AuthenticationSecurity.LoggedInUserName + "_" + Session.SessionID);
            }
            catch (Exception ex)
            {
                LogError("Logout()", ex);
            }
            // An expiry a year in the past makes the browser drop the cookie, for example
            // ".ASPXAUTH_LANDETRODirectory" with the default forms cookie name.
            HttpCookie cookie = new HttpCookie(FormsAuthentication.FormsCookieName + AuthCookieSuffix, string.Empty) { Expires = DateTime.Now.AddYears(-1) };
            Response.Cookies.Set(cookie);
            FormsAuthentication.SignOut();
            Session.Abandon();
            return RedirectToAction("Logon");
        }

        /// <summary>
        /// A signed-in user's password change: administrators reset any user's password, others
        /// their own after their old password is checked.
        /// </summary>
        [HttpPost]
        [Authorize]
        public ActionResult ResetPassword(string uname, string oldPwd, string newPwd, string confirmPwd)
        {
            try
            {
                try
                {
                    // A missing anti-forgery cookie throws here, on cookie.Value, and the catch
                    // turns it into the same failure as a bad token; under FastCGI,
                    // FastCgiHeaderNamesModule restores the header's underscores.
                    HttpCookie cookie = Request.Cookies[AntiForgeryConfig.CookieName];
                    AntiForgery.Validate(cookie.Value, Request.Headers["__RequestVerificationToken"]);
                }
                catch (Exception)
                {
                    return Json("FAILED: XSS action registered");
                }

                if (newPwd != confirmPwd)
                    return Json("FAILED: " + LocalizableModel.Localize("AddUser_PwdDoNotMatch"));

                AuthenticationSecurity security = new AuthenticationSecurity();
                // Administrators skip the old-password check; every other caller must pass
                // ValidateCredentials with uname and oldPwd.
                if (!AuthenticationSecurity.IsUserAdmin && !security.ValidateCredentials(new Credentials { username = uname, password = oldPwd }))
                    return Json("FAILED: " + AuthResult.Invalid);

                if (security.ResetCredentials(new Credentials { username = uname, oldPassword = oldPwd, password = newPwd }))
                    return Json("OK");
                return Json("FAILED: " + AuthResult.Invalid);
            }
            catch (Gateway.Communication.SecurityException se)
            {
                LogError("ResetPassword()", se);
                return Json("FAILED: " + se.ErrorType);
            }
            catch (Exception ex)
            {
                LogError("ResetPassword()", ex);
                // Other exceptions return their message text after "FAILED: ".
                return Json("FAILED: " + ex.Message);
            }
        }
    }
}
