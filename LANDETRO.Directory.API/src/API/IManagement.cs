/*
 * Declares the management service's WCF contract, where any operation may fault with a
 * LANDETRODirectoryException detail or a GFIDSError detail. Users, groups and members are
 * addressed by object GUID strings, while the two password operations take a user name instead.
 * The Add operations return the new entry's GUID, and each startsWith argument is a name prefix.
 * The list operations return data contracts, not directory entries.
 */
using System.Collections.Generic;
using System.ServiceModel;
using LANDETRO.Directory.Data;

namespace LANDETRO.Directory.API
{
    /// <summary>
    /// Management of the directory's users, groups, memberships and passwords.
    /// </summary>
    [ServiceContract]
    public interface IManagement
    {
        [OperationContract]
        [FaultContract(typeof(LANDETRODirectoryException))]
        [FaultContract(typeof(GFIDSError))]
        string AddGroup(Group group);

        [OperationContract]
        [FaultContract(typeof(LANDETRODirectoryException))]
        [FaultContract(typeof(GFIDSError))]
        void AddItemToGroup(string itemGuid, string groupGuid);

        [OperationContract]
        [FaultContract(typeof(LANDETRODirectoryException))]
        [FaultContract(typeof(GFIDSError))]
        string AddUser(User user);

        /// <summary>
        /// Creates the user and then adds it to each non-blank group GUID in turn; if a later
        /// membership fails, the user and the earlier memberships stay in place and the call
        /// faults.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(LANDETRODirectoryException))]
        [FaultContract(typeof(GFIDSError))]
        string AddUserWithGroups(User user, string[] groupsGuids);

        [OperationContract]
        [FaultContract(typeof(LANDETRODirectoryException))]
        [FaultContract(typeof(GFIDSError))]
        void DeleteGroup(string groupGuid);

        [OperationContract]
        [FaultContract(typeof(LANDETRODirectoryException))]
        [FaultContract(typeof(GFIDSError))]
        void DeleteUser(string userGuid);

        [OperationContract]
        [FaultContract(typeof(LANDETRODirectoryException))]
        [FaultContract(typeof(GFIDSError))]
        void UnlockAccount(string userGuid);

        [OperationContract]
        [FaultContract(typeof(LANDETRODirectoryException))]
        [FaultContract(typeof(GFIDSError))]
        List<Group> GetAllGroups(string startsWith);

        /// <summary>
        /// The GUID may also be a group's, in which case the groups that group belongs to are
        /// returned.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(LANDETRODirectoryException))]
        [FaultContract(typeof(GFIDSError))]
        List<Group> GetAllGroupsForUser(string userGuid);

        [OperationContract]
        [FaultContract(typeof(LANDETRODirectoryException))]
        [FaultContract(typeof(GFIDSError))]
        List<User> GetAllUsers(string startsWith);

        [OperationContract]
        [FaultContract(typeof(LANDETRODirectoryException))]
        [FaultContract(typeof(GFIDSError))]
        List<User> GetAllUsersInGroup(string groupGuid);

        /// <summary>
        /// Users and groups come back in one list, which is why LANDETROEntry declares both as
        /// known types.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(LANDETRODirectoryException))]
        [FaultContract(typeof(GFIDSError))]
        List<LANDETROEntry> GetAllItemsInGroup(string groupGuid);

        [OperationContract]
        [FaultContract(typeof(LANDETRODirectoryException))]
        [FaultContract(typeof(GFIDSError))]
        Group GetGroup(string groupGuid);

        [OperationContract]
        [FaultContract(typeof(LANDETRODirectoryException))]
        [FaultContract(typeof(GFIDSError))]
        User GetUser(string userGuid);

        [OperationContract]
        [FaultContract(typeof(LANDETRODirectoryException))]
        [FaultContract(typeof(GFIDSError))]
        void RemoveItemFromGroup(string itemGuid, string groupGuid);

        [OperationContract]
        [FaultContract(typeof(LANDETRODirectoryException))]
        [FaultContract(typeof(GFIDSError))]
        void UpdateGroup(Group group);

        [OperationContract]
        [FaultContract(typeof(LANDETRODirectoryException))]
        [FaultContract(typeof(GFIDSError))]
        void UpdateUser(User user);

        /// <summary>
        /// Sets the password without the old one; the implementing service allows this to
        /// administrators only.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(LANDETRODirectoryException))]
        [FaultContract(typeof(GFIDSError))]
        bool ResetPasswordElevated(string userName, string newPassword);

        /// <summary>
        /// A wrong old password gives false rather than a fault, but a new password that breaks the
        /// rules faults.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(LANDETRODirectoryException))]
        [FaultContract(typeof(GFIDSError))]
        bool ResetPassword(string userName, string oldPassword, string newPassword);
    }
}
