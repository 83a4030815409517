using System;

using System.IO;
using System.Web;
using System.ServiceModel;

using LANDETRO.Directory.WCF;
using LANDETRO.Directory.Base;
using LANDETRO.Directory.Data;

namespace LANDETRO.Directory.UI.Gateway.Communication
{
    /// <summary>
    /// Security WCF client class
    /// </summary>
    public class Security : IDisposable
    {
        /// <summary>
        /// Instance name used in log entries
        /// </summary>
        const string Instance = "Instance_Security";

        /// <summary>
        /// Remote object name
        /// </summary>
        const string RemoteObj = "SecurityRemote";

        /// <summary>
        /// Return a new Security object
        /// </summary>
        public static Security Singleton
        {
            // This behaves like Management.Singleton. It writes the shared static settings path
            // and returns a new Security each time, and it needs a current HTTP request.
            get
            {
                // This assignment must stay before the constructor so the WCF client finds its
                // settings.
                WCFEnvironment.ClientSettingsPath = Path.Combine(HttpContext.Current.Request.PhysicalApplicationPath, "Settings");
                return new Security();
            }
        }

        /// <summary>
        /// Authenticate username and password
        /// </summary>
        /// <param name="username">Unique identifier of a user</param>
        /// <param name="password">Secure string password (encrypted)</param>
        /// <returns>GFIDSPrincipal containing identity and group information, null if authentication fails</returns>
        public GFIDSPrincipal Authenticate(string username, string password)
        {
            try
            {
                using (RemoteInfo remote = new RemoteInfo(RemoteObj + ".Authenticate()"))
                using (WCFClient<API.ISecurity> wcfClient = new WCFClient<API.ISecurity>(AuthenticationType.User))
                {
                        // The password is forwarded as given. Its encoding is agreed between the
                        // caller and the service.
                        return wcfClient.Client.Authenticate(username, password);
                }
            }
            catch (FaultException<LANDETRODirectoryException> f)
            {
                // A directory fault is mapped right here rather than through a shared helper. Only
                // password-must-change, not-activated and locked-out become a SecurityException;
                // any other fault rethrows its detail. An account that is not activated is
                // reported with the same ErrorType as password-must-change, so the web interface
                // handles both with one flow.
                SingletonManagement.LogError(f, Instance + "Caught LANDETRODirectoryException");
                
                //Check if we are a new user and password must be changed
                if (f.Detail.Message.Equals(LANDETRODirectoryError.UserPasswordMustBeChanged.ToString()))
                    throw new SecurityException() { ErrorType = SecurityErrorType.UserPasswordMustBeChanged };

                //Check if we are a new user and user account has not been activated
                if(f.Detail.Message.Equals(LANDETRODirectoryError.UserAccountNotActivated.ToString()))
                    throw new SecurityException() { ErrorType = SecurityErrorType.UserPasswordMustBeChanged };

                //Check if we are user locked out
                if (f.Detail.Message.Equals(LANDETRODirectoryError.UserAccountLocked.ToString()))
                    throw new SecurityException() { ErrorType = SecurityErrorType.UserLockedOut };

                //Throw generic exception
                throw f.Detail;
            }
            catch (Exception exp)
            {
                // The catch for Exception does not see exceptions thrown from the fault catch
                // above, so a fault is logged only once.
                SingletonManagement.LogError(exp, Instance + ".Authenticate()");
                throw;
            }
        }

        /// <summary>
        /// Validate credentials
        /// </summary>
        /// <param name="username">Unique identifier of a user</param>
        /// <param name="password">Secure string password (encrypted)</param>
        /// <returns>Success or failure</returns>
        public bool ValidateCredentials(string username, string password)
        {
            // Unlike Authenticate, this method has no fault-specific catch. A directory fault
            // reaches the catch for Exception, is logged and is rethrown as the raw
            // FaultException, not as a SecurityException.
            try
            {
                using (RemoteInfo remote = new RemoteInfo(RemoteObj + ".ValidateCredentials()"))
                using (WCFClient<API.ISecurity> wcfClient = new WCFClient<API.ISecurity>(AuthenticationType.User))
                {
                    return wcfClient.Client.ValidateCredentials(username, password);
                }
            }
            catch (Exception exp)
            {
                // Every failure, faults included, is logged under ".ValidateCredentials()" before
                // it is rethrown.
                SingletonManagement.LogError(exp, Instance + ".ValidateCredentials()");
                throw;
            }
        }

        #region IDisposable Members

        /// <summary>
        /// Implements IDisposable
        /// nothing to do so just return
        /// </summary>
        void IDisposable.Dispose() { }

        #endregion
    }
    #region Security Exception
    /// <summary>
    /// This type carries the reason for the failure in ErrorType rather than in the message, which
    /// is left at the base Exception default. Callers should branch on ErrorType.
    /// </summary>
    public class SecurityException : Exception
    {
        /// <summary>
        /// This is a public field set through an object initializer at each throw site. If no value
        /// is set, it holds the enum's default value.
        /// </summary>
        public SecurityErrorType ErrorType;
    }
    #endregion Security Exception
}
