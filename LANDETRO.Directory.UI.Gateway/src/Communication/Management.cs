using System;
using System.Collections.Generic;

using System.IO;
using System.Web;
using System.ServiceModel;

using LANDETRO.Directory.WCF;
using LANDETRO.Directory.Base;
using LANDETRO.Directory.Data;

namespace LANDETRO.Directory.UI.Gateway.Communication
{
    /// <summary>
    /// Management WCF client class
    /// </summary>
    public class Management : IDisposable
    {
        /// <summary>
        /// Instance name used in log entries
        /// </summary>
        const string Instance = "Instance_Management";

        /// <summary>
        /// Remote object name
        /// </summary>
        const string RemoteObj = "ManagementRemote";

        /// <summary>
        /// Return a new Management object
        /// </summary>
        public static Management Singleton
        {
            // Each read sets the shared static WCFEnvironment.ClientSettingsPath and returns a new
            // Management, not a shared instance. It reads HttpContext.Current, so it only works
            // inside an ASP.NET request; outside one, HttpContext.Current is null and this throws.
            get
            {
                // The settings folder is the "Settings" directory under the web application's
                // physical root. This is set before the constructor runs, so every client created
                // afterwards reads its configuration from there.
                WCFEnvironment.ClientSettingsPath = Path.Combine(HttpContext.Current.Request.PhysicalApplicationPath, "Settings");
                return new Management();
            }
        }

        /// <summary>
        /// Add a group
        /// </summary>
        /// <param name="group">Group to add</param>
        /// <returns>Unique identifier for the added group</returns>
        public string AddGroup(Group group)
        {
            // Every call below follows the same pattern. It opens a RemoteInfo tagged with the
            // remote method name, then a user-authenticated WCF client. Both are disposed in
            // reverse order when the call returns or throws.
            try
            {
                // The tag passed to RemoteInfo is the remote object name plus the method, here
                // "ManagementRemote.AddGroup()".
                using (RemoteInfo remote = new RemoteInfo(RemoteObj + ".AddGroup()"))
                using (WCFClient<API.IManagement> wcfClient = new WCFClient<API.IManagement>(AuthenticationType.User))
                {
                    // A new client is created per call, so no channel is kept between calls.
                    return wcfClient.Client.AddGroup(group);
                }
            }
            catch (FaultException<LANDETRODirectoryException> f)
            {
                // HandleLANDETRODirectoryException always throws, either a SecurityException or
                // the fault's detail. The catch for Exception in this same try does not see what
                // it throws, so such errors are logged once, by the helper.
                HandleLANDETRODirectoryException(f);
                // This line is never reached because the helper always throws. The method still
                // needs a return on this path to compile.
                return null;
            }
            catch (Exception exp)
            {
                // Failures that are not directory faults are logged with the local method name and
                // rethrown unchanged, which keeps their stack trace.
                SingletonManagement.LogError(exp, Instance + ".AddGroup()");
                throw;
            }
        }

        /// <summary>
        /// Add an item to a group
        /// </summary>
        /// <param name="itemGuid">Unique identifier of the item being added to a group</param>
        /// <param name="groupGuid">Unique identifier of the group</param>
        public void AddItemToGroup(string itemGuid, string groupGuid)
        {
            // The membership change is sent as the two identifiers, item first and then group.
            // Swapping them changes which entry is added to which group.
            try
            {
                using (RemoteInfo remote = new RemoteInfo(RemoteObj + ".AddItemToGroup()"))
                using (WCFClient<API.IManagement> wcfClient = new WCFClient<API.IManagement>(AuthenticationType.User))
                {
                    wcfClient.Client.AddItemToGroup(itemGuid, groupGuid);
                }
            }
            catch (FaultException<LANDETRODirectoryException> f)
            {
                // With no return value, a directory fault still leaves this method only by an
                // exception from the helper.
                HandleLANDETRODirectoryException(f);
            }
            catch (Exception exp)
            {
                SingletonManagement.LogError(exp, Instance + ".AddItemToGroup()");
                throw;
            }
        }

        /// <summary>
        /// Add a user
        /// </summary>
        /// <param name="user">User to add</param>
        /// <returns>Unique identifier for the added user</returns>
        public string AddUser(User user)
        {
            try
            {
                using (RemoteInfo remote = new RemoteInfo(RemoteObj + ".AddUser()"))
                using (WCFClient<API.IManagement> wcfClient = new WCFClient<API.IManagement>(AuthenticationType.User))
                {
                    return wcfClient.Client.AddUser(user);
                }
            }
            catch (FaultException<LANDETRODirectoryException> f)
            {
                HandleLANDETRODirectoryException(f);
                return null;
            }
            catch (Exception exp)
            {
                SingletonManagement.LogError(exp, Instance + ".AddUser()");
                throw;
            }
        }

        /// <summary>
        /// Add a user with specified groups
        /// </summary>
        /// <param name="user">User to add</param>
        /// <param name="groupsGuids">Unique identifiers associated with a group</param>
        /// <returns>Unique identifier for the added user</returns>
        public string AddUserWithGroups(User user, string[] groupsGuids)
        {
            try
            {
                // The user and the group identifiers go to the service in one call. Whether a
                // partial failure is rolled back depends on the service, not on this code.
                using (RemoteInfo remote = new RemoteInfo(RemoteObj + ".AddUserWithGroups()"))
                using (WCFClient<API.IManagement> wcfClient = new WCFClient<API.IManagement>(AuthenticationType.User))
                {
                    // A null or empty groupsGuids array is passed through as is, without any check
                    // here.
                    return wcfClient.Client.AddUserWithGroups(user, groupsGuids);
                }
            }
            catch (FaultException<LANDETRODirectoryException> f)
            {
                HandleLANDETRODirectoryException(f);
                return null;
            }
            catch (Exception exp)
            {
                SingletonManagement.LogError(exp, Instance + ".AddUserWithGroups()");
                throw;
            }
        }

        /// <summary>
        /// Delete a group
        /// </summary>
        public void DeleteGroup(string groupGuid)
        {
            try
            {
                using (RemoteInfo remote = new RemoteInfo(RemoteObj + ".DeleteGroup()"))
                using (WCFClient<API.IManagement> wcfClient = new WCFClient<API.IManagement>(AuthenticationType.User))
                {
                    wcfClient.Client.DeleteGroup(groupGuid);
                }
            }
            catch (FaultException<LANDETRODirectoryException> f)
            {
                HandleLANDETRODirectoryException(f);
            }
            catch (Exception exp)
            {
                SingletonManagement.LogError(exp, Instance + ".DeleteGroup()");
                throw;
            }
        }

        /// <summary>
        /// Delete a user
        /// </summary>
        /// <param name="userGuid">Unique identifier of a user to delete</param>
        public void DeleteUser(string userGuid)
        {
            try
            {
                using (RemoteInfo remote = new RemoteInfo(RemoteObj + ".DeleteUser()"))
                using (WCFClient<API.IManagement> wcfClient = new WCFClient<API.IManagement>(AuthenticationType.User))
                {
                    wcfClient.Client.DeleteUser(userGuid);
                }
            }
            catch (FaultException<LANDETRODirectoryException> f)
            {
                HandleLANDETRODirectoryException(f);
            }
            catch (Exception exp)
            {
                SingletonManagement.LogError(exp, Instance + ".DeleteUser()");
                throw;
            }
        }

        /// <summary>
        /// Unlock a user account
        /// </summary>
        /// <param name="userGuid">Unique identifier of a user account to unlock</param>
        public void UnlockAccount(string userGuid)
        {
            try
            {
                using (RemoteInfo remote = new RemoteInfo(RemoteObj + ".UnlockAccount()"))
                using (WCFClient<API.IManagement> wcfClient = new WCFClient<API.IManagement>(AuthenticationType.User))
                {
                    wcfClient.Client.UnlockAccount(userGuid);
                }
            }
            catch (FaultException<LANDETRODirectoryException> f)
            {
                HandleLANDETRODirectoryException(f);
            }
            catch (Exception exp)
            {
                SingletonManagement.LogError(exp, Instance + ".UnlockAccount()");
                throw;
            }
        }

        /// <summary>
        /// Get a list of all Groups whose name starts with the given text
        /// </summary>
        /// <returns>List of all Groups</returns>
        public List<Group> GetAllGroups(string startsWith)
        {
            try
            {
                using (RemoteInfo remote = new RemoteInfo(RemoteObj + ".GetAllGroups()"))
                using (WCFClient<API.IManagement> wcfClient = new WCFClient<API.IManagement>(AuthenticationType.User))
                {
                    // startsWith is forwarded unchanged. How null or empty text is matched is
                    // decided by the service.
                    return wcfClient.Client.GetAllGroups(startsWith);
                }
            }
            catch (FaultException<LANDETRODirectoryException> f)
            {
                HandleLANDETRODirectoryException(f);
                return null;
            }
            catch (Exception exp)
            {
                SingletonManagement.LogError(exp, Instance + ".GetAllGroups()");
                throw;
            }
        }

        /// <summary>
        /// Get a list of all groups a user belongs to
        /// </summary>
        /// <param name="userGuid">Unique identifier of the user</param>
        /// <returns>List of all groups for a user</returns>
        public List<Group> GetAllGroupsForUser(string userGuid)
        {
            try
            {
                using (RemoteInfo remote = new RemoteInfo(RemoteObj + ".GetAllGroupsForUser()"))
                using (WCFClient<API.IManagement> wcfClient = new WCFClient<API.IManagement>(AuthenticationType.User))
                {
                    // The result is the service's list. A null here comes from the service,
                    // because the fault path below never returns.
                    return wcfClient.Client.GetAllGroupsForUser(userGuid);
                }
            }
            catch (FaultException<LANDETRODirectoryException> f)
            {
                HandleLANDETRODirectoryException(f);
                return null;
            }
            catch (Exception exp)
            {
                SingletonManagement.LogError(exp, Instance + ".GetAllGroupsForUser()");
                throw;
            }
        }

        /// <summary>
        /// Get a list of all Users whose name starts with the given text
        /// </summary>
        /// <returns>List of all Users</returns>
        public List<User> GetAllUsers(string startsWith)
        {
            try
            {
                using (RemoteInfo remote = new RemoteInfo(RemoteObj + ".GetAllUsers()"))
                using (WCFClient<API.IManagement> wcfClient = new WCFClient<API.IManagement>(AuthenticationType.User))
                {
                    return wcfClient.Client.GetAllUsers(startsWith);
                }
            }
            catch (FaultException<LANDETRODirectoryException> f)
            {
                HandleLANDETRODirectoryException(f);
                return null;
            }
            catch (Exception exp)
            {
                SingletonManagement.LogError(exp, Instance + ".GetAllUsers()");
                throw;
            }
        }

        /// <summary>
        /// Get a list of all users within a group
        /// </summary>
        /// <param name="groupGuid">Unique identifier to a group</param>
        /// <returns>List of all users within a group</returns>
        public List<User> GetAllUsersInGroup(string groupGuid)
        {
            try
            {
                using (RemoteInfo remote = new RemoteInfo(RemoteObj + ".GetAllUsersInGroup()"))
                using (WCFClient<API.IManagement> wcfClient = new WCFClient<API.IManagement>(AuthenticationType.User))
                {
                    return wcfClient.Client.GetAllUsersInGroup(groupGuid);
                }
            }
            catch (FaultException<LANDETRODirectoryException> f)
            {
                HandleLANDETRODirectoryException(f);
                return null;
            }
            catch (Exception exp)
            {
                SingletonManagement.LogError(exp, Instance + ".GetAllUsersInGroup()");
                throw;
            }
        }

        /// <summary>
        /// Get a list of all items (users, groups) within a group
        /// </summary>
        /// <returns>List of all items within a group</returns>
        public List<LANDETROEntry> GetAllItemsInGroup(string groupGuid)
        {
            try
            {
                using (RemoteInfo remote = new RemoteInfo(RemoteObj + ".GetAllItemsInGroup()"))
                using (WCFClient<API.IManagement> wcfClient = new WCFClient<API.IManagement>(AuthenticationType.User))
                {
                    // Items can be users or groups, returned as LANDETROEntry, so callers must
                    // test each entry's actual type.
                    return wcfClient.Client.GetAllItemsInGroup(groupGuid);
                }
            }
            catch (FaultException<LANDETRODirectoryException> f)
            {
                HandleLANDETRODirectoryException(f);
                return null;
            }
            catch (Exception exp)
            {
                SingletonManagement.LogError(exp, Instance + ".GetAllItemsInGroup()");
                throw;
            }
        }

        /// <summary>
        /// Get a group
        /// </summary>
        /// <param name="groupGuid">Unique identifier to a group</param>
        /// <returns>Retrieved group or null should no group exist for the unique identifier</returns>
        public Group GetGroup(string groupGuid)
        {
            try
            {
                using (RemoteInfo remote = new RemoteInfo(RemoteObj + ".GetGroup()"))
                using (WCFClient<API.IManagement> wcfClient = new WCFClient<API.IManagement>(AuthenticationType.User))
                {
                    // A missing group can come back as null from the service. Callers cannot tell
                    // that apart from the unreachable fault return below.
                    return wcfClient.Client.GetGroup(groupGuid);
                }
            }
            catch (FaultException<LANDETRODirectoryException> f)
            {
                HandleLANDETRODirectoryException(f);
                return null;
            }
            catch (Exception exp)
            {
                SingletonManagement.LogError(exp, Instance + ".GetGroup()");
                throw;
            }
        }

        /// <summary>
        /// Get a user
        /// </summary>
        /// <param name="userGuid">Unique identifier to a user</param>
        /// <returns>Retrieved user or null should no user exist for the unique identifier</returns>
        public User GetUser(string userGuid)
        {
            try
            {
                using (RemoteInfo remote = new RemoteInfo(RemoteObj + ".GetUser()"))
                using (WCFClient<API.IManagement> wcfClient = new WCFClient<API.IManagement>(AuthenticationType.User))
                {
                    // A missing user can come back as null from the service, as described in the
                    // summary.
                    return wcfClient.Client.GetUser(userGuid);
                }
            }
            catch (FaultException<LANDETRODirectoryException> f)
            {
                HandleLANDETRODirectoryException(f);
                return null;
            }
            catch (Exception exp)
            {
                SingletonManagement.LogError(exp, Instance + ".GetUser()");
                throw;
            }
        }

        /// <summary>
        /// Remove an item from a group
        /// </summary>
        /// <param name="itemGuid">Unique identifier of the item being removed from a group</param>
        /// <param name="groupGuid">Unique identifier of the group</param>
        public void RemoveItemFromGroup(string itemGuid, string groupGuid)
        {
            try
            {
                using (RemoteInfo remote = new RemoteInfo(RemoteObj + ".RemoveItemFromGroup()"))
                using (WCFClient<API.IManagement> wcfClient = new WCFClient<API.IManagement>(AuthenticationType.User))
                {
                    wcfClient.Client.RemoveItemFromGroup(itemGuid, groupGuid);
                }
            }
            catch (FaultException<LANDETRODirectoryException> f)
            {
                HandleLANDETRODirectoryException(f);
                // This return is never reached because the helper always throws.
                return;
            }
            catch (Exception exp)
            {
                SingletonManagement.LogError(exp, Instance + ".RemoveItemFromGroup()");
                throw;
            }
        }

        /// <summary>
        /// Update a group
        /// </summary>
        /// <param name="group">Group to update</param>
        public void UpdateGroup(Group group)
        {
            try
            {
                using (RemoteInfo remote = new RemoteInfo(RemoteObj + ".UpdateGroup()"))
                using (WCFClient<API.IManagement> wcfClient = new WCFClient<API.IManagement>(AuthenticationType.User))
                {
                    wcfClient.Client.UpdateGroup(group);
                }
            }
            catch (FaultException<LANDETRODirectoryException> f)
            {
                HandleLANDETRODirectoryException(f);
            }
            catch (Exception exp)
            {
                SingletonManagement.LogError(exp, Instance + ".UpdateGroup()");
                throw;
            }
        }

        /// <summary>
        /// Update a user
        /// </summary>
        /// <param name="user">User to update</param>
        public void UpdateUser(User user)
        {
            try
            {
                using (RemoteInfo remote = new RemoteInfo(RemoteObj + ".UpdateUser()"))
                using (WCFClient<API.IManagement> wcfClient = new WCFClient<API.IManagement>(AuthenticationType.User))
                {
                    wcfClient.Client.UpdateUser(user);
                }
            }
            catch (FaultException<LANDETRODirectoryException> f)
            {
                HandleLANDETRODirectoryException(f);
            }
            catch (Exception exp)
            {
                SingletonManagement.LogError(exp, Instance + ".UpdateUser()");
                throw;
            }
        }

        /// <summary>
        /// Reset user password
        /// </summary>
        /// <param name="userName">Unique identifier of a user to reset</param>
        /// <param name="newPassword">New password</param>
        /// <returns>Success or failure</returns>
        public bool ResetPasswordElevated(string userName, string newPassword)
        {
            try
            {
                using (RemoteInfo remote = new RemoteInfo(RemoteObj + ".ResetPasswordElevated()"))
                using (WCFClient<API.IManagement> wcfClient = new WCFClient<API.IManagement>(AuthenticationType.User))
                {
                    // The elevated reset does not send the old password, so its permission comes
                    // from the user-authenticated client and not from proof of the current
                    // password.
                    return wcfClient.Client.ResetPasswordElevated(userName, newPassword);
                }
            }
            catch (FaultException<LANDETRODirectoryException> f)
            {
                HandleLANDETRODirectoryException(f);
                // False is never returned from here because the helper throws. A false result can
                // only come from the service itself.
                return false;
            }
            catch (Exception exp)
            {
                SingletonManagement.LogError(exp, Instance + ".ResetPasswordElevated()");
                throw;
            }
        }

        /// <summary>
        /// Reset user password
        /// </summary>
        /// <param name="userName">Unique identifier of a user to reset</param>
        /// <param name="oldPassword">Old password</param>
        /// <param name="newPassword">New password</param>
        /// <returns>Success or failure</returns>
        public bool ResetPassword(string userName, string oldPassword, string newPassword)
        {
            try
            {
                using (RemoteInfo remote = new RemoteInfo(RemoteObj + ".ResetPassword()"))
                using (WCFClient<API.IManagement> wcfClient = new WCFClient<API.IManagement>(AuthenticationType.User))
                {
                    // The old password is sent with the new one, so the service can verify the
                    // current password before changing it.
                    return wcfClient.Client.ResetPassword(userName, oldPassword, newPassword);
                }
            }
            catch (FaultException<LANDETRODirectoryException> f)
            {
                // Weak, too recent or previously used new passwords come back as faults. The
                // helper turns them into SecurityException with a matching ErrorType.
                HandleLANDETRODirectoryException(f);
                return false;
            }
            catch (Exception exp)
            {
                SingletonManagement.LogError(exp, Instance + ".ResetPassword()");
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

        #region Helpers

        /// <summary>
        /// Handle LANDETRODirectoryException
        /// </summary>
        private void HandleLANDETRODirectoryException(FaultException<LANDETRODirectoryException> fex)
        {
            //Log
            SingletonManagement.LogError(fex, Instance + "Caught LANDETRODirectoryException");

            //Check if we are a new user and password must be changed
            if (fex.Detail.Message.Equals(LANDETRODirectoryError.UserPasswordMustBeChanged.ToString()))
                throw new SecurityException() { ErrorType = SecurityErrorType.UserPasswordMustBeChanged };

            //Check if we are user locked out
            if (fex.Detail.Message.Equals(LANDETRODirectoryError.UserAccountLocked.ToString()))
                throw new SecurityException() { ErrorType = SecurityErrorType.UserLockedOut };

            //Check if we are having trouble ressetting
            if (fex.Detail.Message.Equals(LANDETRODirectoryError.FailedToResetPassword.ToString()))
                throw new SecurityException() { ErrorType = SecurityErrorType.FailedToResetPassword };

            //Check if we are having password history conflict
            if (fex.Detail.Message.Equals(LANDETRODirectoryError.UserPasswordHistoryConflict.ToString()))
                throw new SecurityException() { ErrorType = SecurityErrorType.PasswordHistConflict };
            
            //Check if password does not meet complexity requirements
            if (fex.Detail.Message.Equals(PasswordValidation.TooShort.ToString())
                || fex.Detail.Message.Equals(PasswordValidation.TooWeak.ToString())
                || fex.Detail.Message.Equals(PasswordValidation.RequiresUpper.ToString())
                || fex.Detail.Message.Equals(PasswordValidation.RequiresLower.ToString()))
                throw new SecurityException() { ErrorType = SecurityErrorType.PasswordNotComplexEnough };

            //Check if password too recent
            if (fex.Detail.Message.Equals(LANDETRODirectoryError.UserPasswordTooRecent.ToString()))
                throw new SecurityException() { ErrorType = SecurityErrorType.PasswordTooRecent };

            //Throw generic exception
            throw fex.Detail;
        }

        #endregion
    }
}
