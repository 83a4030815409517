using System.Collections.Generic;

namespace LANDETRO.Directory.UI.Models
{
    /// <summary>
    /// Type and EntryType on LANDETROEntry map only these two values.
    /// </summary>
    public enum LANDETROEntryType
    {
        User,
        Group
    }

    /// <summary>
    /// Setting Name to the admin group name also flags the group as suspended and as the LANDETRO
    /// admin group.
    /// </summary>
    public class Group : LANDETROEntry
    {
        private const string GFIADMINGRP = "LANDETROAdministrators";
        private string _name;

        public List<string> ProxyAddresses;

        public string Name
        {
            set
            {
                // The match ignores case. A null name throws here. Renaming the group later leaves
                // both flags set.
                if (value.Equals(GFIADMINGRP, System.StringComparison.InvariantCultureIgnoreCase))
                {
                    Suspended = true;
                    IsLANDETROAdmin = true;
                }
                _name = value;
            }
            get
            {
                return _name;
            }
        }
        public bool Suspended;
        public bool IsLANDETROAdmin;
    }
}
