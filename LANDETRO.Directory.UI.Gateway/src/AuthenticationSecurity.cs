/*
 * Handles sign-in for the gateway using the thread principal and ASP.NET forms authentication.
 * AuthenticateUser checks credentials through Security.Singleton. On success it puts the resulting
 * GFIDSPrincipal on Thread.CurrentPrincipal, caches it under the user name plus session id, and
 * writes a renamed forms ticket cookie. AutoAuthenticateUser later restores the principal from
 * that cache or, when the ticket carries a password, by calling AuthenticateUser again. The static
 * properties read the name, admin roles and guid back from the principal, while instance members
 * validate and reset passwords through the backend singletons.
 */
using LANDETRO.Directory.API;
using LANDETRO.Directory.Data;
using LANDETRO.Directory.UI.Gateway.Communication;
using System;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Web;
using System.Web.Caching;
using System.Web.Profile;
using System.Web.Security;


namespace LANDETRO.Directory.UI.Gateway
{
    /// <summary>
    /// Plain holder for a password check or change; each field starts as an empty string, so an
    /// unset field is empty rather than null.
    /// </summary>
    public class Credentials
    {
        public string username = "";
        public string password = "";
        public string oldPassword = "";
    }

    /// <summary>
    /// Instance methods tag lines with CAT and static ones with SCAT, both "Logger", so every
    /// message lands under category "Gateway_Logger" with an "INFO: " or "ERROR: " prefix.
    /// </summary>
    public class Logger
    {
        private static string SCAT = "Logger";
        private string CAT = "Logger";

        public void LogInfo( string infoMsg )
        {
            System.Diagnostics.Trace.WriteLine( "INFO: " + infoMsg, "Gateway_" + CAT );
        }

        public void LogInfo( string infoMsg, params object[] args )
        {
            System.Diagnostics.Trace.WriteLine( "INFO: " + String.Format(infoMsg,args), "Gateway_" + CAT );
        }

        /// <summary>
        /// A blank or whitespace extraInfo writes only the exception; otherwise it is appended
        /// after "Details:".
        /// </summary>
        public void LogError( System.Exception ex, string extraInfo = "" )
        {
            if ( String.IsNullOrWhiteSpace( extraInfo ) )
            {
                System.Diagnostics.Trace.WriteLine( "ERROR: Exception: " + ex , "Gateway_" + CAT );
            }
            else
            {
                System.Diagnostics.Trace.WriteLine( String.Format("ERROR: Exception: {0}, Details: {1}", ex,extraInfo ), "Gateway_" + CAT );
            }
        }

        /// <summary>
        /// Same as the two-argument form, but extraInfo is a format string filled from args; when
        /// extraInfo is blank, args are ignored.
        /// </summary>
        public void LogError( System.Exception ex, string extraInfo = "", params object[] args )
        {
            if ( String.IsNullOrWhiteSpace( extraInfo ) )
            {
                System.Diagnostics.Trace.WriteLine( "ERROR: Exception: " + ex , "Gateway_" + CAT );
            }
            else
            {
                System.Diagnostics.Trace.WriteLine( String.Format("ERROR: Exception: {0}, Details: {1}", ex, String.Format(extraInfo,args) ), "Gateway_" + CAT );
            }
        }

        public void LogError( string extraInfo, params object[] args )
        {
            System.Diagnostics.Trace.WriteLine( "ERROR: " + String.Format(extraInfo, args ), "Gateway_" + CAT );
        }

        public void LogError( string extraInfo )
        {
            System.Diagnostics.Trace.WriteLine( "ERROR: " + extraInfo, "Gateway_" + CAT );
        }

        //static members

        public static void LogSInfo(string infoMsg, params object[] args)
        {
            System.Diagnostics.Trace.WriteLine("INFO: " + String.Format(infoMsg, args), "Gateway_" + SCAT);
        }

        public static void LogSInfo(string infoMsg)
        {
            System.Diagnostics.Trace.WriteLine("INFO: " + infoMsg, "Gateway_" + SCAT);
        }

        public static void LogSError(System.Exception ex, string extraInfo = "")
        {
            if (String.IsNullOrWhiteSpace(extraInfo))
            {
                System.Diagnostics.Trace.WriteLine("ERROR: Exception: " + ex, "Gateway_" + SCAT);
            }
            else
            {
                System.Diagnostics.Trace.WriteLine(String.Format("ERROR: Exception: {0}, Details: {1}", ex, extraInfo), "Gateway_" + SCAT);
            }
        }

        /// <summary>
        /// Example: LogSError(ex2, "Auto Autenticate for [{0}] failed with credentials in cookie",
        /// "bob") writes the exception followed by "Details: Auto Autenticate for [bob] failed with
        /// credentials in cookie".
        /// </summary>
        public static void LogSError(System.Exception ex, string extraInfo = "", params object[] args)
        {
            if (String.IsNullOrWhiteSpace(extraInfo))
            {
                System.Diagnostics.Trace.WriteLine("ERROR: Exception: " + ex, "Gateway_" + SCAT);
            }
            else
            {
                System.Diagnostics.Trace.WriteLine(String.Format("ERROR: Exception: {0}, Details: {1}", ex, String.Format(extraInfo, args)), "Gateway_" + SCAT);
            }
        }

        public static void LogSError(string extraInfo)
        {
            System.Diagnostics.Trace.WriteLine("ERROR: " + extraInfo, "Gateway_" + SCAT);
        }
    }


    /// <summary>
    /// Derives from Logger so its static members can call LogSInfo and LogSError unqualified.
    /// </summary>
    public class AuthenticationSecurity : Logger
    {
        /// <summary>
        /// Reads the name from the GFIDSIdentity on the current thread principal, so a
        /// GFIDSPrincipal must already be set, as by AuthenticateUser or AutoAuthenticateUser.
        /// </summary>
        public static string LoggedInUserName
        {
            get
            {
                GFIDSIdentity identity = Thread.CurrentPrincipal.Identity as GFIDSIdentity;
                return identity.Name;
            }
        }

        public static bool IsGFIDSPrincipalSet()
        {
            GFIDSPrincipal principal = Thread.CurrentPrincipal as GFIDSPrincipal;
            return principal != null;
        }

        /// <summary>
        /// Puts a principal built directly from the given name and password on the thread, before
        /// any backend check has been made.
        /// </summary>
        public static void SetThreadPrincipalForInitialMethods(string uname, string pwd)
        {
            Thread.CurrentPrincipal = new GFIDSPrincipal(new GFIDSIdentity(uname, pwd));
        }

        /// <summary>
        /// Returns Authenticated only when the backend hands back a principal. A SecurityException
        /// maps its ErrorType onto the matching AuthResult, and any other failure yields Error. The
        /// cache entry and cookie are written only on success.
        /// </summary>
        public static AuthResult AuthenticateUser(string uname, string pwd, bool setCookies)
        {
            AuthResult result = AuthResult.Authenticated;

            // The provisional principal is installed before Security.Singleton.Authenticate runs
            // and stays on the thread if authentication fails.
            SetThreadPrincipalForInitialMethods(uname, pwd);

            GFIDSPrincipal newGfidsPrincipal = null;

            try
            {
                newGfidsPrincipal = Security.Singleton.Authenticate(uname,pwd);
                if ( ( newGfidsPrincipal != null ))
                {
                    result = AuthResult.Authenticated;
                }
                else
                {
                    result = AuthResult.Invalid;
                }
            }
            catch ( SecurityException sec_ex )
            {
                switch ( sec_ex.ErrorType )
                {
                    case SecurityErrorType.UserPasswordMustBeChanged:
                        result = AuthResult.UserPasswordMustBeChanged;
                        break;
                    case SecurityErrorType.UserLockedOut:
                        result = AuthResult.UserLockedOut;
                        break;
                    case SecurityErrorType.PasswordHistConflict:
                        result = AuthResult.PasswordHistConflict;
                        break;
                    case SecurityErrorType.PasswordNotComplexEnough:
                        result = AuthResult.PasswordNotComplexEnough;
                        break;
                    case SecurityErrorType.PasswordTooRecent:
                        result = AuthResult.PasswordTooRecent;
                        break;
                    default:
                        result = AuthResult.Error;
                        break;
                }
            }
            catch ( Exception )
            {
                result = AuthResult.Error;
            }

            if ( newGfidsPrincipal != null )
            {
                var context = HttpContext.Current;

                Thread.CurrentPrincipal = newGfidsPrincipal;
                if ( newGfidsPrincipal != null )
                {
                    // The key is the user name, an underscore and the session id, e.g.
                    // "alice_abc123"; AutoAuthenticateUser reads the same key so it can skip a
                    // backend call.
                    context.Cache[uname + "_" + context.Session.SessionID] = newGfidsPrincipal;
                }

                string cookieData = "";
                string authCookieValue = "";
                HttpCookie authCookie = null;
                FormsAuthenticationTicket oldTicket = null;
                FormsAuthenticationTicket newTicket = null;

                // With setCookies, the ticket's user data becomes name, separator and password,
                // e.g. "alice\|/secret", which lets AutoAuthenticateUser sign in again once the
                // cache entry is gone; without it, only the name is kept.
                if ( setCookies )
                {
                    cookieData = uname + cookieSeparator + pwd;
                }
                else
                {
                    cookieData = uname;
                }
                // GetAuthCookie yields a cookie holding an encrypted ticket for uname; that ticket
                // is decrypted so its version, name, dates and path can be copied into a new
                // ticket that adds the persistence flag and user data.
                authCookie = FormsAuthentication.GetAuthCookie(uname, false);

                // This renamed cookie is the one AutoAuthenticateUser looks for.
                authCookie.Name = FormsAuthentication.FormsCookieName + "_LANDETRODirectory";
                oldTicket = FormsAuthentication.Decrypt(authCookie.Value);

                newTicket = new FormsAuthenticationTicket(oldTicket.Version, oldTicket.Name, oldTicket.IssueDate, oldTicket.Expiration, setCookies, cookieData, oldTicket.CookiePath);

                authCookieValue = FormsAuthentication.Encrypt(newTicket);

                authCookie.Value = authCookieValue;
                authCookie.Expires = oldTicket.Expiration;
                // Adding the cookie to the request as well as the response lets code later in the
                // same request find it.
                context.Response.Cookies.Add(authCookie);
                context.Request.Cookies.Add(authCookie);
            }

            return result;
        }

        /// <summary>
        /// Restores a principal for a request whose thread has none. An existing GFIDSPrincipal is
        /// kept and true is returned at once. Otherwise the renamed forms cookie is decrypted and
        /// the cached principal for that name and session is reused; failing that, a password found
        /// in the ticket is used to authenticate again. Any exception not caught inside is logged
        /// and reported as false.
        /// </summary>
        public static bool AutoAuthenticateUser(HttpContextBase context)
        {
            try
            {
                string uname = "";
                string pwd = "";
                GFIDSPrincipal gfidsPrincipal = null;

                try
                {
                    gfidsPrincipal = Thread.CurrentPrincipal as GFIDSPrincipal;
                }
                catch
                {
                    gfidsPrincipal = null;
                }

                if ( gfidsPrincipal == null )
                {
                    // Check if the Authentication Cookie is there
                    if ( context.Request.Cookies.Get( FormsAuthentication.FormsCookieName + "_LANDETRODirectory" ) != null )
                    {
                        // the cookie is there
                        try
                        {

                            HttpCookie authCookie = context.Request.Cookies.Get( FormsAuthentication.FormsCookieName + "_LANDETRODirectory" );
                            FormsAuthenticationTicket ticket = FormsAuthentication.Decrypt( authCookie.Value );

                            // An empty user data string names no user, so the cookie cannot be
                            // used.
                            if ( !string.IsNullOrEmpty( ticket.UserData ) )
                            {
                                // Splits at the first separator: for "alice\|/secret", pos is 5,
                                // the name is "alice" and the password starts at 5 + 3 = 8, giving
                                // "secret". Nothing after the separator leaves pwd empty, and a
                                // separator at index 0 or none at all makes the whole string the
                                // name.
                                int pos = ticket.UserData.IndexOf( cookieSeparator );
                                if ( pos > 0 )
                                {
                                    uname = ticket.UserData.Substring( 0, pos );
                                    if ( pos + cookieSeparator.Length < ticket.UserData.Length )
                                    {
                                        pwd = ticket.UserData.Substring( pos + cookieSeparator.Length );
                                    }
                                }
                                else
                                {
                                    uname = ticket.UserData;
                                }
                            }
                            else
                            {
                                return false;
                            }
                        }
                        catch ( Exception ex1 )
                        {
                            LogSError( ex1, "Failed decrypting the data from the cookie" );
                            return false;
                        }

                        if ( string.IsNullOrEmpty( uname ) )
                        {
                            return false;
                        }

                        if ( context != null && context.Cache != null )
                        {
                            if ( context.Cache[uname + "_" + context.Session.SessionID] != null )
                            {
                                // Principal cached by AuthenticateUser under the same name and
                                // session key.
                                gfidsPrincipal = HttpContext.Current.Cache[uname + "_" + context.Session.SessionID] as GFIDSPrincipal;
                            }
                        }

                        if ( gfidsPrincipal == null )
                        {
                            // Only tickets written with setCookies carry a password, so a
                            // name-only ticket with no cached principal cannot be signed in again.
                            if ( !string.IsNullOrWhiteSpace( pwd ) )
                            {
                                try
                                {
                                    // On success AuthenticateUser has already set the thread
                                    // principal and reissued the cookie, so this path returns
                                    // without reaching the assignment below.
                                    AuthResult res = AuthenticateUser( uname, pwd, true );
                                    if ( res == AuthResult.Authenticated )
                                    {
                                        return true;
                                    }
                                    else
                                    {
                                        LogSInfo( "Auto Autenticate for [{0}] failed with credentials in cookie", uname );
                                        return false;
                                    }
                                }
                                catch ( Exception ex2 )
                                {
                                    LogSError( ex2, "Auto Autenticate for [{0}] failed with credentials in cookie", uname );
                                    return false;
                                }
                            }
                            return false;
                        }
                    }
                    else
                    {
                        // have no cookie to autenticate, cannot do anything else
                        LogSError( "Failed auto authenticate. Forms cookie not found" );
                        return false;
                    }
                }

                // Reached when the thread already had a principal or one was found in the cache.
                Thread.CurrentPrincipal = gfidsPrincipal;
                return true;
            }
            catch ( Exception ex )
            {
                LogSError( ex, "AutoAuthenticate failed" );
                return false;
            }
        }

        string globalSecurityReset = "RESET_SECURITY";

        /// <summary>
        /// Any cache item inserted with this dependency is removed when the cache entry keyed
        /// "RESET_SECURITY" is changed or removed.
        /// </summary>
        CacheDependency GetResetDependency()
        {
            var securityKey = String.Format( "{0}", globalSecurityReset );
            return new CacheDependency( null, new string[] { securityKey } );
        }

        /// <summary>
        /// Prefers the live session id, then the ASP.NET_SessionId cookie value, and finally the
        /// fixed key "000" when neither exists.
        /// </summary>
        string GetSessionId()
        {
            HttpContext ctx = HttpContext.Current;
            if ( ctx.Session != null )
            {
                return ctx.Session.SessionID;
            }
            else
            {
                string key = "000";
                if ( ctx.Request.Cookies["ASP.NET_SessionId"] != null )
                {
                    key = ctx.Request.Cookies["ASP.NET_SessionId"].Value;
                }
                return key;
            }
        }

        /// <summary>
        /// Example: user "alice" in session "abc123" gives "U_alice_abc123"; unlike the key used in
        /// AuthenticateUser, this one carries the "U_" prefix.
        /// </summary>
        string GetCacheName(string userName)
        {
            string sessionId = GetSessionId();
            return "U_" + userName + "_" + sessionId;
        }

        /// <summary>
        /// The context argument is not read; the name comes from the principal's identity.
        /// </summary>
        string GetCacheName(HttpContext context,GFIDSPrincipal landetroDSPrincipal )
        {
            string userName = landetroDSPrincipal.Identity.Name;
            return GetCacheName(userName);
        }

        /// <summary>
        /// Matches the cache item removal callback signature and only traces the key and reason
        /// under category "auth".
        /// </summary>
        public void RemovedCacheCallback(string k, object v, CacheItemRemovedReason r )
        {
            System.Diagnostics.Trace.WriteLine("Cache item Key " + k + " was removed. reason " + r.ToString(), "auth");
        }

        /// <summary>
        /// Any exception from the backend check is turned into false.
        /// </summary>
        public bool ValidateCredentials(Credentials credentials)
        {
            try
            {
                return Security.Singleton.ValidateCredentials(credentials.username, credentials.password);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Three characters, backslash, bar and slash, that join name and password in the ticket
        /// user data.
        /// </summary>
        const string cookieSeparator = "\\|/";

        /// <summary>
        /// Administrators reset any user's password without the old one through
        /// ResetPasswordElevated. Others succeed only when the name matches their own identity
        /// exactly, and the &amp;&amp; skips ResetPassword on a mismatch.
        /// </summary>
        public bool ResetCredentials(Credentials credentials)
        {
            GFIDSIdentity identity = Thread.CurrentPrincipal.Identity as GFIDSIdentity;

            if ( IsUserAdmin == true )
            {
                return Management.Singleton.ResetPasswordElevated( credentials.username, credentials.password );
            }
            return identity.Name.Equals( credentials.username ) && Management.Singleton.ResetPassword( credentials.username, credentials.oldPassword, credentials.password );
        }

        /// <summary>
        /// Passes the supplied name straight to ResetPassword without comparing it to the thread
        /// identity.
        /// </summary>
        public bool ResetMyCredentials( Credentials credentials )
        {
            return Management.Singleton.ResetPassword(credentials.username, credentials.oldPassword, credentials.password);
        }

        /// <summary>
        /// True when the thread's GFIDSPrincipal is in either the "LANDETROAdministrator" or the
        /// "LocalAdmin" role; false when no such principal is set.
        /// </summary>
        public static bool IsUserAdmin
        {
            get {
                GFIDSPrincipal principal = Thread.CurrentPrincipal as GFIDSPrincipal;
                if ( principal != null )
                {
                    return principal.IsInRole("LANDETROAdministrator") || principal.IsInRole("LocalAdmin");
                }
                // User is not logged in
                return false;
            }
        }

        public static string CurrentUserGuid
        {
            get {
                GFIDSIdentity identity = Thread.CurrentPrincipal.Identity as GFIDSIdentity;
                return identity.Guid;
            }
        }
    }
}
