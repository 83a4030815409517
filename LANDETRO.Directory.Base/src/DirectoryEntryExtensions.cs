/*
 * Builds the service's User contract from a directory entry and exposes two lookups of the common
 * DirectoryExtensions as extension methods on DirectoryEntry. The identifiers and account state
 * come from the shared Person conversion, while the contact fields are read straight from the
 * entry's attributes.
 */
using System;
using System.DirectoryServices;
using System.Linq;
using LANDETRO.Common.DirectoryElements;
using LANDETRO.Directory.Data;

namespace LANDETRO.Directory.Base
{
    /// <summary>
    /// Reads directory entries into the service's data contracts.
    /// </summary>
    public static class DirectoryEntryExtensions
    {
        /// <summary>
        /// The user that the entry holds, or null for a null entry.
        /// </summary>
        public static User ConvertToUser(this DirectoryEntry entry)
        {
            // Identifiers and account state come from the shared Person conversion; when it yields
            // null, nothing is read from the entry.
            Person person = DirectoryExtensions.ConvertToUser(entry);
            if (person == null)
                return null;

            // These attribute names are the ones Management.WriteUser writes, so a user that is
            // read and written back keeps these fields; Password is left unset here.
            return new User
            {
                ObjectGuid = person.ObjectGuid,
                Username = person.UserName,
                DisplayName = person.DisplayName,
                EmailAddress = person.Mail,
                ProxyAddresses = person.ProxyAddresses,
                PasswordMustBeChanged = person.PasswordMustBeChanged,
                PasswordNeverExpires = person.PasswordNeverExpires,
                IsLocked = person.IsLocked,
                IsExpired = person.IsExpired,
                FirstName = entry.GetProperty("givenName"),
                LastName = entry.GetProperty("sn"),
                Company = entry.GetProperty("company"),
                Address = entry.GetProperty("streetAddress"),
                Department = entry.GetProperty("department"),
                Description = entry.GetProperty("description"),
                Phone = entry.GetProperty("telephoneNumber"),
                Mobile = entry.GetProperty("mobile"),
                Fax = entry.GetProperty("facsimileTelephoneNumber"),
                Office = entry.GetProperty("physicalDeliveryOfficeName"),
                Title = entry.GetProperty("title")
            };
        }

        /// <summary>
        /// UpdateUser compares this with DateTime.MinValue to tell whether a password was ever set.
        /// </summary>
        public static DateTime GetLastPwdSet(this DirectoryEntry entry)
        {
            return DirectoryExtensions.GetLastPwdSet(entry);
        }

        public static string GetProperty(this DirectoryEntry entry, string propertyName)
        {
            return DirectoryExtensions.GetProperty(entry, propertyName);
        }
    }
}
