/*
 * Declares the data contracts in which users and groups travel between the service and its
 * clients. The shared fields sit on the base type, and each subtype adds the attributes its kind
 * of directory object has.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace LANDETRO.Directory.Data
{
    /// <summary>
    /// What users and groups share; a list of entries carries both kinds.
    /// </summary>
    [DataContract(Namespace = "http://www.landetro.com")]
    [KnownType(typeof(User))]
    [KnownType(typeof(Group))]
    public class LANDETROEntry
    {
        [DataMember] public string ObjectGuid { get; set; }
        [DataMember] public string DisplayName { get; set; }
        [DataMember] public string Description { get; set; }
        [DataMember] public string EmailAddress { get; set; }
        [DataMember] public List<string> ProxyAddresses { get; set; }
    }

    [DataContract(Namespace = "http://www.landetro.com")]
    public class User : LANDETROEntry
    {
        /// <summary>
        /// Becomes the CN and the userPrincipalName, and its first 20 characters become the
        /// sAMAccountName.
        /// </summary>
        [DataMember] public string Username { get; set; }
        [DataMember] public string FirstName { get; set; }
        [DataMember] public string LastName { get; set; }
        [DataMember] public string Company { get; set; }
        [DataMember] public string Address { get; set; }
        [DataMember] public string Department { get; set; }
        [DataMember] public string Fax { get; set; }
        [DataMember] public string Office { get; set; }
        [DataMember] public string Phone { get; set; }
        [DataMember] public string Mobile { get; set; }
        [DataMember] public string Title { get; set; }
        /// <summary>
        /// Management reads it when creating or resetting a user; UpdateUser does not write it.
        /// </summary>
        [DataMember] public string Password { get; set; }
        [DataMember] public bool PasswordMustBeChanged { get; set; }
        [DataMember] public bool PasswordNeverExpires { get; set; }
        [DataMember] public bool IsLocked { get; set; }
        [DataMember] public bool IsExpired { get; set; }
    }

    [DataContract(Namespace = "http://www.landetro.com")]
    public class Group : LANDETROEntry
    {
        /// <summary>
        /// The CN under which the group is created or renamed; its first 20 characters become the
        /// sAMAccountName.
        /// </summary>
        [DataMember] public string Name { get; set; }
    }
}
