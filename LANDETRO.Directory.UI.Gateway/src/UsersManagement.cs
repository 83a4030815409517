/*
 * Converts users between the UI model and the data-layer User and passes user operations on to
 * Management.Singleton. The list converter decides what is visible through AuthenticationSecurity.
 * Admins get every user, and anyone else gets at most their own entry, or null when it is absent.
 * GetAllUsers, GetUser and GetAllUsersForGroup all go through that filter. GetAllItemsInGroup
 * converts item by item, so it skips the filter and lists groups before users.
 */
using System;
using System.Collections.Generic;
using System.Text;
using LANDETRO.Directory.Data;
using LANDETRO.Directory.UI.Gateway.Communication;
using LANDETRO.Directory.WCF.Client;

namespace LANDETRO.Directory.UI.Gateway
{
    /// <summary>
    /// Has no try/catch anywhere, so every exception from Management.Singleton reaches the caller.
    /// </summary>
    public class UsersManagement
    {
        /// <summary>
        /// Copies nineteen fields, Password included; IsLocked is not sent to the data side.
        /// </summary>
        private LANDETRO.Directory.Data.User Convert(LANDETRO.Directory.UI.Models.User user)
        {
            LANDETRO.Directory.Data.User u = new LANDETRO.Directory.Data.User();
            u.Address = user.Address;
            u.Department = user.Department;
            u.Description = user.Description;
            u.DisplayName = user.DisplayName;
            u.FirstName = user.FirstName;
            u.LastName = user.LastName;
            u.Company = user.Company;
            u.EmailAddress = user.EmailAddress;
            u.Fax = user.Fax;
            u.ObjectGuid = user.ObjectGuid;
            u.Office = user.Office;
            u.Password = user.Password;
            u.PasswordMustBeChanged = user.PasswordMustBeChanged;
            u.PasswordNeverExpires = user.PasswordNeverExpires;
            u.Phone = user.Phone;
            u.Mobile = user.Mobile;
            u.ProxyAddresses = user.ProxyAddresses;
            u.Title = user.Title;
            u.Username = user.Username;

            return u;
        }

        /// <summary>
        /// Copies the same nineteen fields plus IsLocked.
        /// </summary>
        private LANDETRO.Directory.UI.Models.User Convert(LANDETRO.Directory.Data.User user)
        {
            LANDETRO.Directory.UI.Models.User u = new LANDETRO.Directory.UI.Models.User();

            u.FirstName = user.FirstName;
            u.LastName = user.LastName;
            u.Company = user.Company;
            u.Address = user.Address;
            u.Department = user.Department;
            u.Description = user.Description;
            u.IsLocked = user.IsLocked;
            u.DisplayName = user.DisplayName;
            u.EmailAddress = user.EmailAddress;
            u.Fax = user.Fax;
            u.ObjectGuid = user.ObjectGuid;
            u.Office = user.Office;
            u.Password = user.Password;
            u.PasswordMustBeChanged = user.PasswordMustBeChanged;
            u.PasswordNeverExpires = user.PasswordNeverExpires;
            u.Phone = user.Phone;
            u.Mobile = user.Mobile;
            u.ProxyAddresses = user.ProxyAddresses;
            u.Title = user.Title;
            u.Username = user.Username;

            return u;
        }

        private LANDETRO.Directory.UI.Models.User[] Convert(List<Data.User> users)
        {
            // For a non-admin, the GUID comparison ignores case under the invariant culture.
            // Example: with three users where the caller is the second, the result is a
            // one-element array holding that user.
            if (!AuthenticationSecurity.IsUserAdmin)
            {
                for (int i = 0; i < users.Count; i++)
                {
                    if (AuthenticationSecurity.CurrentUserGuid.Equals(users[i].ObjectGuid, StringComparison.InvariantCultureIgnoreCase))
                    {
                        // Returns on the first match, so later entries with the same GUID are
                        // ignored.
                        return new[] { Convert(users[i]) };
                    }
                }
                // Null rather than an empty array, so every caller has to check for null.
                return null;
            }

            // The admin path keeps every user in list order.
            LANDETRO.Directory.UI.Models.User[] u = new LANDETRO.Directory.UI.Models.User[users.Count];
            for (int i = 0; i < users.Count; i++)
            {
                u[i] = Convert(users[i]);
            }

            return u;
        }

        public LANDETRO.Directory.UI.Models.User[] GetAllUsers()
        {
            List<Data.User> users = Management.Singleton.GetAllUsers("");
            // For a non-admin, the result is either just their own account or null.
            return Convert(users);
        }

        public string AddUser(LANDETRO.Directory.UI.Models.User user, string[] groupGuidsToAttach)
        {
            // The checks run in order and throw on the first field that is null, empty or
            // whitespace; nothing is sent until all four pass.
            if (string.IsNullOrWhiteSpace(user.DisplayName))
            {
                throw new Exception("Display Name cannot be left empty");
            }

            if (string.IsNullOrWhiteSpace(user.Username))
            {
                throw new Exception("Username cannot be left empty");
            }

            if (string.IsNullOrWhiteSpace(user.EmailAddress))
            {
                throw new Exception("Email Address cannot be left empty");
            }

            if (string.IsNullOrWhiteSpace(user.Password))
            {
                throw new Exception("Password cannot be left empty");
            }

            // Group attachment goes to the service in the same call, and groupGuidsToAttach is
            // passed unchanged, null included.
            return Management.Singleton.AddUserWithGroups(Convert(user), groupGuidsToAttach);
        }

        /// <summary>
        /// Updates the information of the user
        /// </summary>
        /// <param name="user"></param>
        public void UpdateUser(LANDETRO.Directory.UI.Models.User user)
        {
            // No field checks are made before the update.
            Management.Singleton.UpdateUser(Convert(user));
        }

        public LANDETRO.Directory.UI.Models.User GetUser(string userGuid)
        {
            Data.User o = Management.Singleton.GetUser(userGuid);
            // The list filter applies, so a non-admin gets only their own account and null for
            // any other.
            LANDETRO.Directory.UI.Models.User[] u = Convert(new List<Data.User> { o });
            return u == null ? null : u[0];
        }


        public LANDETRO.Directory.UI.Models.User[] GetAllUsersForGroup(string groupGuid)
        {
            List<User> o = Management.Singleton.GetAllUsersInGroup(groupGuid);
            // The same filter applies, so a non-admin sees only themselves if they are a member,
            // and null otherwise.
            return Convert(o);
        }

        /// <summary>
        /// Unfiltered. Example: the entries [U1, G1, U2, G2] come back as [G1, G2, U1, U2]. Entries
        /// that are neither type are dropped.
        /// </summary>
        public LANDETRO.Directory.UI.Models.LANDETROEntry[] GetAllItemsInGroup(string groupGuid)
        {
            List<LANDETROEntry> o = Management.Singleton.GetAllItemsInGroup(groupGuid);
            List<LANDETRO.Directory.UI.Models.LANDETROEntry> u = new List<LANDETRO.Directory.UI.Models.LANDETROEntry>();

            for (int i = 0; i < o.Count; i++)
            {
                if (o[i] is Data.Group)
                {
                    u.Add(GroupsManagement.Convert(o[i] as Data.Group));
                }
            }
            for (int i = 0; i < o.Count; i++)
            {
                if (o[i] is Data.User)
                {
                    // Uses the single-user overload, which bypasses the admin check in the list
                    // converter.
                    u.Add(Convert(o[i] as Data.User));
                }
            }

            return u.ToArray();
        }

        public void DeleteUser(string userGuid)
        {
            // Unlike group removal, there is no admin or last-user check before the delete.
            Management.Singleton.DeleteUser(userGuid);
        }

        /// <summary>
        /// Reset failed password attempts
        /// </summary>
        /// <param name="userGuid"></param>
        public void UnlockAccount(string userGuid)
        {
            Management.Singleton.UnlockAccount(userGuid);
        }
    }
}
