/*
 * Declares directory operations addressed by LDAP paths: reading the default naming context,
 * creating and deleting objects, reading object GUIDs, adding users and managing group membership,
 * with most operations returning a bool.
 */
using System;


namespace LANDETRO.Common.Utilities
{
	public interface IDirectoryHelper
	{
		string LdapPath { get; set; }

		string GetDefaultNamingContext();
		bool CreateObject(string name, string description, string schemaClassName, string displayName);
		bool CreateObject(string name, string description, string ldapPath, string schemaClassName, string displayName);

		/// <summary>
		/// The alreadyExisted out flag is returned separately from the bool result.
		/// </summary>
		bool AddUser(string userName, string upn, string password, string ldapPath, out bool alreadyExisted);
		bool AddUser(string userName, string upn, string password, string ldapPath, bool mustChangePwOnLogon, out bool alreadyExisted);

		bool AddMemberToGroup(string groupPath, string dn);
		Guid GetObjectGuid(string ldapPath);
		bool DeleteObject(string ldapPath);
		bool IsGroupMember(string groupPath, string dn);
	}
}
