/*
 * Maps group records between the UI model type and the data-layer Group and passes group
 * operations on to the shared Management.Singleton client. Each direction of conversion copies the
 * same six fields. Membership changes go through AddItemToGroup and RemoveItemFromGroup, taking
 * the member first and the containing group second. The admin group is found by its display name
 * among all groups, and it guards both deletion of that group and removal of its last user. The
 * two Associate methods bring current memberships in line with a selected list: they add the
 * missing groups first, then remove the ones not selected.
 */
using System;
using System.Collections.Generic;
using System.Text;
using LANDETRO.Directory.Data;
using LANDETRO.Directory.UI.Gateway.Communication;
using LANDETRO.Directory.WCF.Client;
using System.Linq;


namespace LANDETRO.Directory.UI.Gateway
{
    /// <summary>
    /// Inherits from Logger, whose LogError records the failures in AddGroup and AddItemsToGroup.
    /// </summary>
    public class GroupsManagement : Logger
    {
        /// <summary>
        /// Builds a data-layer Group by copying the six shared fields; nothing else is set, and a
        /// null argument throws NullReferenceException.
        /// </summary>
        public Group Convert(LANDETRO.Directory.UI.Models.Group group)
        {
            Group g = new Group();
            g.Description = group.Description;
            g.DisplayName = group.DisplayName;
            g.EmailAddress = group.EmailAddress;
            g.Name = group.Name;
            g.ObjectGuid = group.ObjectGuid;
            g.ProxyAddresses = group.ProxyAddresses;

            return g;
        }

        /// <summary>
        /// Static, so UsersManagement.GetAllItemsInGroup can call it without an instance.
        /// </summary>
        public static LANDETRO.Directory.UI.Models.Group Convert(Group group)
        {
            LANDETRO.Directory.UI.Models.Group g = new LANDETRO.Directory.UI.Models.Group();
            g.Description = group.Description;
            g.DisplayName = group.DisplayName;
            g.EmailAddress = group.EmailAddress;
            g.Name = group.Name;
            g.ObjectGuid = group.ObjectGuid;
            g.ProxyAddresses = group.ProxyAddresses;

            return g;
        }

        /// <summary>
        /// Output keeps the input order and has exactly groups.Count entries; an empty list gives
        /// an empty array.
        /// </summary>
        public LANDETRO.Directory.UI.Models.Group[] Convert(List<Group> groups)
        {
            LANDETRO.Directory.UI.Models.Group[] g = new LANDETRO.Directory.UI.Models.Group[groups.Count];
            for (int i = 0; i < groups.Count; i++)
            {
                // The element type is data-layer Group, so this resolves to the static overload.
                g[i] = Convert(groups[i]);
            }

            return g;
        }

        public LANDETRO.Directory.UI.Models.Group[] GetAllGroups()
        {
            List<Group> o = Management.Singleton.GetAllGroups("");
            return this.Convert(o);
        }

        /// <summary>
        /// Method to add groupto the directory and parent group if any
        /// </summary>
        /// <param name="group"></param>
        /// <param name="groupGuidsToAttach"></param>
        /// <returns></returns>
        public string AddGroup(LANDETRO.Directory.UI.Models.Group group, string[] groupGuidsToAttach)
        {
            // Both checks run before any remote call, so a null, empty or whitespace Name or
            // DisplayName creates nothing.
            if (string.IsNullOrWhiteSpace(group.Name) == true)
            {
                throw new Exception("Name cannot be left empty");
            }
            if(string.IsNullOrWhiteSpace(group.DisplayName) == true)
            {
                throw new Exception("Display name cannot be left empty");
            }
            // The group is created before any attachment, so a later attach failure leaves it in
            // place and its GUID is still returned.
            string newGroupGuid = Management.Singleton.AddGroup(Convert(group));


            if (groupGuidsToAttach != null)
            {
                // The try wraps the whole loop, so the first failing attachment stops the rest;
                // the error is logged and not rethrown.
                try
                {
                    for (int i = 0; i < groupGuidsToAttach.Length; i++)
                    {
                        if (string.IsNullOrWhiteSpace(groupGuidsToAttach[i]) == false)
                        {
                            // The new group is passed as the item and each listed GUID as the
                            // container, so the new group becomes a member of those groups.
                            Management.Singleton.AddItemToGroup(newGroupGuid, groupGuidsToAttach[i]);
                        }
                    }
                }
                catch (Exception e)
                {
                    LogError(e, "AddGroup() Failed");
                }
                
            }

            return newGroupGuid;
        }

        /// <summary>
        /// Updates the information of the group
        /// </summary>
        /// <param name="group"></param>
        public void UpdateGroup(LANDETRO.Directory.UI.Models.Group group)
        {
            // Unlike AddGroup, no field checks are made before the update.
            Management.Singleton.UpdateGroup(Convert(group));
        }

        /// <summary>
        /// Adds the given members to the group
        /// </summary>
        /// <param name="groupGuid"></param>
        /// <param name="memberGuidsToAttach"></param>
        public void AddItemsToGroup(string groupGuid, string[] memberGuidsToAttach)
        {
            // Collects failures so every member is tried before one exception reports them all.
            bool errorFlag = false;

            for (int i = 0; i < memberGuidsToAttach.Length; i++)
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(memberGuidsToAttach[i]) == false)
                    {
                        Management.Singleton.AddItemToGroup(memberGuidsToAttach[i], groupGuid);
                    }
                }
                catch (Exception e)
                {
                    // Logs each failure and keeps going. For example, with three GUIDs where the
                    // second fails, the first and third are still added.
                    base.LogError(e, "AddItemsToGroup() Failed");

                    errorFlag = true;
                }
            }

            if (errorFlag)
            {
                // Thrown only after the loop, so the additions that worked stay in place; only the
                // log says which ones failed.
                throw new Exception("Not all transactions were successful");
            }
        }



        public LANDETRO.Directory.UI.Models.Group GetGroup(string groupGuid)
        {
            Group o = Management.Singleton.GetGroup(groupGuid);
            return Convert(o);
        }

        public LANDETRO.Directory.UI.Models.Group GetAdminGroup()
        {
            // Loads every group and matches the display name exactly and case-sensitively; First
            // throws InvalidOperationException when no group matches.
            return GetAllGroups().First(m => m.DisplayName.Equals("LANDETRO Administrators"));
        }

        public void DeleteGroup(string groupGuid)
        {
            // string.Equals here is ordinal and case-sensitive, and a null groupGuid throws
            // NullReferenceException.
            if (!groupGuid.Equals(GetAdminGroup().ObjectGuid))
            {
                Management.Singleton.DeleteGroup(groupGuid);
            }
            else
            {
                throw new Exception("Cannot delete default Admin grouop");
            }
        }

        public LANDETRO.Directory.UI.Models.Group[] GetAllGroupsForUser(string userGuid)
        {
            List<Group> o = Management.Singleton.GetAllGroupsForUser(userGuid);
            return Convert(o);
        }

        public void AddItemToGroup(string itemGuid, string groupGuid)
        {
            Management.Singleton.AddItemToGroup(itemGuid, groupGuid);
        }

        public void RemoveItemFromGroup(string itemGuid, string groupGuid)
        {
            // Runs on every removal, whatever the target group, so the admin group's members are
            // fetched each time.
            string adminGrpGuid = GetAdminGroup().ObjectGuid;
            List<LANDETROEntry> entries = Management.Singleton.GetAllItemsInGroup(adminGrpGuid);
            // Keeps only data User entries, so groups nested in the admin group do not count as
            // admins.
            List<LANDETROEntry> users = entries
                .Where(n => n is LANDETRO.Directory.Data.User)
                .ToList();

            // All three must hold. Example: if the admin group holds user U and subgroup G,
            // removing U from it throws, while removing G succeeds.
            if (users.Count == 1 && users[0].ObjectGuid.Equals(itemGuid) && groupGuid.Equals(adminGrpGuid))
            {
                throw new Exception("Cannot disassociate last admin user");
            }

            Management.Singleton.RemoveItemFromGroup(itemGuid, groupGuid);
        }


        /// <summary>
        /// Brings the user's memberships in line with grpsGuids. Example: if the user is in A and B
        /// and the selection is [B, C], B is matched, C is added and A is removed, which leaves B
        /// and C.
        /// </summary>
        public void AssociateUserToGroups(string userGuid, string[] grpsGuids)
        {
            // These are freshly converted models, so blanking their ObjectGuid below changes only
            // this local array.
            LANDETRO.Directory.UI.Models.Group[] grps = GetAllGroupsForUser(userGuid);

            bool foundFlag = false;

            for (int i = 0; i < grpsGuids.Length; i++)
            {
                if (!String.IsNullOrWhiteSpace(grpsGuids[i]))
                {
                    // Reset for each selected GUID so an earlier match does not carry over.
                    foundFlag = false;

                    // this loop checks if user has following group assigned to account
                    // assigned groups are marked with empty guid so that others in 
                    // 'selected' collection are up for removal

                    // otherwise, user is assigned to group already and nothing to do

                    for (int j = 0; j < grps.Length; j++)
                    {
                        if (grpsGuids[i].Equals(grps[j].ObjectGuid))
                        {
                            // An empty GUID marks this membership as kept. A duplicate selected
                            // GUID then finds no match and is passed to AddItemToGroup again.
                            grps[j].ObjectGuid = String.Empty;
                            foundFlag = true;
                            break;
                        }
                    }

                    if (foundFlag == false)
                    {
                        // The user is passed as the item being added to the selected group.
                        this.AddItemToGroup(userGuid, grpsGuids[i]);
                    }
                }
            }

            // remove unselected
            for (int k = 0; k < grps.Length; k++)
            {
                // IsNullOrEmpty skips the kept entries, along with any whose ObjectGuid was
                // already null.
                if (!String.IsNullOrEmpty(grps[k].ObjectGuid))
                {
                    // Goes through RemoveItemFromGroup, so the last-admin rule can throw here
                    // after the additions have already been made.
                    this.RemoveItemFromGroup(userGuid, grps[k].ObjectGuid);
                }
            }
        }


        /// <summary>
        /// Same matching as AssociateUserToGroups, with the group as the member. Its current
        /// parents are read through GetAllGroupsForUser, which is given the group GUID.
        /// </summary>
        public void AssociateGroupToGroups(string grpGuid, string[] grpsGuids)
        {
            LANDETRO.Directory.UI.Models.Group[] grps = GetAllGroupsForUser(grpGuid);

            bool foundFlag = false;

            for (int i = 0; i < grpsGuids.Length; i++)
            {
                if (!String.IsNullOrWhiteSpace(grpsGuids[i]))
                {
                    foundFlag = false;

                    // this loop checks if group has following group assigned to it
                    // assigned groups are marked with empty guid so that others in 
                    // 'selected' collection are up for removal

                    // otherwise, group is assigned to group already and nothing to do

                    for (int j = 0; j < grps.Length; j++)
                    {
                        if (grpsGuids[i].Equals(grps[j].ObjectGuid))
                        {
                            grps[j].ObjectGuid = String.Empty;
                            foundFlag = true;
                            break;
                        }
                    }

                    if (foundFlag == false)
                    {
                        // The group grpGuid is attached to the selected parent group.
                        this.AddItemToGroup(grpGuid, grpsGuids[i]);
                    }
                }
            }

            // remove unselected
            for (int k = 0; k < grps.Length; k++)
            {
                if (!String.IsNullOrEmpty(grps[k].ObjectGuid))
                {
                    // Removal can hit the last-admin rule only when the target is the admin group
                    // and grpGuid is its only user entry.
                    this.RemoveItemFromGroup(grpGuid, grps[k].ObjectGuid);
                }
            }
        }
    }

}
