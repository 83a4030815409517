/*
 * Shared base for directory entries with display, description, email and GUID data; the entry kind
 * is read from the runtime type, not stored.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace LANDETRO.Directory.UI.Models
{
    public class LANDETROEntry
    {
        public string Type
        {
            // A Group instance reports Group; a User or a plain base instance reports User.
            get { return (this is Group) ? LANDETROEntryType.Group.ToString() : LANDETROEntryType.User.ToString(); }
        }

        public LANDETROEntryType EntryType
        {
            get { return (this is Group) ? LANDETROEntryType.Group : LANDETROEntryType.User; }
        }

        public string Description { set; get; }

        public string DisplayName { set; get; }

        [DataType(DataType.EmailAddress)]
        public string EmailAddress { set; get; }

        public string ObjectGuid { set; get; }

        public bool AssociatedToGroup;
    }
}
