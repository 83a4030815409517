/*
 * Implements the directory management service over the application partition that ADSettings
 * describes, and also acts as the plug-in that publishes it. Each public operation goes through
 * Run, which first applies a caller check against Thread.CurrentPrincipal and then maps directory
 * failures to LANDETRODirectoryException faults. Operations bind entries through Entry by GUID or
 * LDAP path, search with Search, and turn results into contracts with ConvertToUser,
 * ConvertToGroup or ReadEntry. Writes pass through Write, which clears blank attributes, before
 * CommitChanges. Settings are loaded once, at construction, and only read after that.
 */
using LANDETRO.Directory.API;
using LANDETRO.Directory.Base;
using LANDETRO.Directory.Data;
using LANDETRO.Directory.Security;
using ML.Svc;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.DirectoryServices;
using System.IdentityModel.Policy;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Permissions;
using System.Security.Principal;
using System.ServiceModel;
using System.Text;
using System.Threading;
using DirectoryExtensions = LANDETRO.Common.DirectoryElements.DirectoryExtensions;

namespace LANDETRO.Directory.Management
{
	/// <summary>
	/// The directory service's management plug-in: users, groups, memberships and passwords of the
	/// application partition. Users live under CN=LANDETROUsers, groups directly under the
	/// partition. A single instance serves all calls concurrently; per-call state stays in locals.
	/// </summary>
	[ServiceBehavior(
		ConcurrencyMode = ConcurrencyMode.Multiple,
		InstanceContextMode = InstanceContextMode.Single,
		MaxItemsInObjectGraph = 2147483647
	)]
	public class Management : MarshalByRefObject, IServicePlugin, IManagement
	{
		private const string SettingsFileName = "ADSettings.xml";
		/// <summary>
		/// UsersPath inserts this before the first "CN" of the partition path.
		/// </summary>
		private const string UsersContainer = "CN=LANDETROUsers";
		/// <summary>
		/// WriteUser ORs these userAccountControl flags, giving 512, or 512 | 0x10000 = 66048
		/// (0x10200).
		/// </summary>
		private const int UF_NORMAL_ACCOUNT = 512;
		private const int UF_DONT_EXPIRE_PASSWD = 0x10000;
		private const string Category = "LANDETRODirectoryManagement";
		/// <summary>
		/// RequireAdmin accepts a principal in either role.
		/// </summary>
		private static readonly string[] AdminRoles = { "LANDETROAdministrator", "LocalAdmin" };

		/// <summary>
		/// Set by Init and closed by Stop; it is null when publishing failed, a case
		/// StopServiceHost ignores.
		/// </summary>
		private ServiceHost serviceHost;
		private ADSettings adSettings;
		private int tcpPortNumber = 0;
		private string pluginName = "DSManagement";
		private bool infiniteTimeout = false;
		private bool mixedMode = false;

		/// <summary>
		/// Init hands WCF the type rather than an instance, so WCF builds the served singleton
		/// through this constructor, and that instance reads its own copy of the settings.
		/// </summary>
		public Management()
		{
			Diagnostic.Debug("Ctor: Management >>", Category);
			LoadSettings();
			Diagnostic.Debug("Ctor: Management <<", Category);
		}

		/// <summary>
		/// Skips app settings: the plug-in name, port, timeout and mixed mode keep their defaults.
		/// </summary>
		public Management(ADSettings adSettings)
		{
			this.adSettings = adSettings;
		}

		private void LoadSettings()
		{
			string name = ConfigurationManager.AppSettings["WCFManagementPluginName"];
			if (!string.IsNullOrEmpty(name))
				pluginName = name;

			// TryParse writes 0 or false on a missing or unreadable value, so the defaults hold
			// then.
			int.TryParse(ConfigurationManager.AppSettings["WCFManagementTCPPortNumber"], out tcpPortNumber);
			bool.TryParse(ConfigurationManager.AppSettings["WCFManagementInfiniteTimeout"], out infiniteTimeout);
			bool.TryParse(ConfigurationManager.AppSettings["WCFManagementMixedMode"], out mixedMode);

			string settingsDir = ConfigurationManager.AppSettings["SettingsDir"];
			// With SettingsDir unset, the file is read from the process's working directory; a
			// missing file throws from ADSettings.Read.
			adSettings = ADSettings.Read(Path.Combine(string.IsNullOrEmpty(settingsDir) ? System.IO.Directory.GetCurrentDirectory() : settingsDir, SettingsFileName));
			// Host, base DN and a positive port are all required, and anything less is reported as
			// the ADSettingsIsCorrupt fault.
			if (adSettings == null || string.IsNullOrEmpty(adSettings.Hostname) || string.IsNullOrEmpty(adSettings.BaseDN) || adSettings.ActivePortNumber <= 0)
				throw Fault(LANDETRODirectoryError.ADSettingsIsCorrupt);
		}

		#region IServicePlugin Members

		public string GetPluginName()
		{
			return pluginName;
		}

		public bool Init(IServiceHost host)
		{
			// Each incoming message is authenticated by a manager named after the plug-in and
			// authorized by the LANDETRO policy.
			serviceHost = WCFPublisher.PublishAssemblyOverWCF(typeof(Management),
			                                                  typeof(IManagement),
			                                                  new IAuthorizationPolicy[] { new LANDETROAuthorizationPolicy() },
			                                                  new LANDETROAuthenticationManager(pluginName),
			                                                  pluginName,
			                                                  tcpPortNumber,
			                                                  infiniteTimeout,
			                                                  mixedMode);
			if (serviceHost == null)
			{
				Diagnostic.DebugError("Init: Could not publish over WCF <<", Category);
				return false;
			}
			Diagnostic.Debug("Init: Successfully published over WCF <<", Category);
			return true;
		}

		public bool Start()
		{
			return true;
		}

		public void Stop()
		{
			WCFPublisher.StopServiceHost(serviceHost);
		}

		/// <summary>
		/// A null lease keeps this remoting object alive for as long as its domain lives.
		/// </summary>
		public override object InitializeLifetimeService()
		{
			return null;
		}

		#endregion

		#region Users

		public string AddUser(User user)
		{
			return Run("AddUser", RequireAdmin, () => CreateUser(user));
		}

		public string AddUserWithGroups(User user, string[] groupsGuids)
		{
			return Run("AddUserWithGroups", RequireAdmin, () =>
			{
				string guid = CreateUser(user);
				foreach (string groupGuid in (groupsGuids ?? new string[0]).Where(g => !string.IsNullOrWhiteSpace(g)))
					AddMember(guid, groupGuid);
				return guid;
			});
		}

		public User GetUser(string userGuid)
		{
			// The as cast turns a group GUID, or a GUID that cannot be bound, into null rather
			// than a fault.
			return Run("GetUser", RequireSignedIn, () => ReadEntry(userGuid) as User);
		}

		public List<User> GetAllUsers(string startsWith)
		{
			return Run("GetAllUsers", RequireSignedIn, () =>
				Search(UsersPath, string.Format("(&(objectClass=user)(objectCategory=person)(name={0}*))", Escape(startsWith))).Select(e => e.ConvertToUser()).ToList());
		}

		public void UpdateUser(User user)
		{
			// Callers may update their own user when their identity's Guid equals the user's
			// ObjectGuid; anyone else needs an admin role.
			Run<object>("UpdateUser", () => RequireAdminOrSelf(identity => identity.Guid == user.ObjectGuid), () =>
			{
				using (DirectoryEntry entry = Entry(user.ObjectGuid))
				{
					// A changed, non-blank Username renames the CN and moves sAMAccountName and
					// userPrincipalName along with it; a blank one keeps the current name.
					if (!string.IsNullOrWhiteSpace(user.Username) && !user.Username.Equals(entry.GetProperty("name")))
					{
						entry.Rename("CN=" + user.Username);
						entry.Properties["sAMAccountName"].Value = SamAccountName(user.Username);
						entry.Properties["userPrincipalName"].Value = user.Username;
					}
					WriteUser(entry, user);
					// pwdLastSet 0 forces a change at the next sign-in, and -1 stamps the current
					// time, which is written only when no password was ever set.
					if (user.PasswordMustBeChanged)
						entry.Properties["pwdLastSet"].Value = 0;
					else if (entry.GetLastPwdSet() == DateTime.MinValue)
						entry.Properties["pwdLastSet"].Value = -1;
					entry.CommitChanges();
				}
				return null;
			});
		}

		public void DeleteUser(string userGuid)
		{
			Delete("DeleteUser", userGuid);
		}

		public void UnlockAccount(string userGuid)
		{
			Run<object>("UnlockAccount", RequireAdmin, () =>
			{
				using (DirectoryEntry entry = Entry(userGuid))
				{
					// Writing 0 to lockoutTime clears the lockout.
					entry.Properties["lockoutTime"].Value = 0;
					entry.CommitChanges();
				}
				return null;
			});
		}

		#endregion

		#region Groups

		public string AddGroup(Group group)
		{
			return Run("AddGroup", RequireAdmin, () =>
			{
				// Groups are created directly in the partition, not in the users container.
				using (DirectoryEntry partition = Entry(adSettings.ApplicationURL))
				using (DirectoryEntry entry = partition.Children.Add("CN=" + group.Name, "group"))
				{
					entry.Properties["sAMAccountName"].Value = SamAccountName(group.Name);
					WriteGroup(entry, group);
					entry.CommitChanges();
					// The GUID is read after the commit, once the directory has created the
					// object.
					return DirectoryExtensions.ConvertedGuid(entry);
				}
			});
		}

		public Group GetGroup(string groupGuid)
		{
			return Run("GetGroup", RequireSignedIn, () => ReadEntry(groupGuid) as Group);
		}

		public List<Group> GetAllGroups(string startsWith)
		{
			return Run("GetAllGroups", RequireSignedIn, () =>
				Search(adSettings.ApplicationURL, string.Format("(&(objectClass=group)(name={0}*))", Escape(startsWith))).Select(ConvertToGroup).ToList());
		}

		public void UpdateGroup(Group group)
		{
			Run<object>("UpdateGroup", RequireAdmin, () =>
			{
				using (DirectoryEntry entry = Entry(group.ObjectGuid))
				{
					if (!string.IsNullOrWhiteSpace(group.Name) && !group.Name.Equals(entry.GetProperty("name")))
					{
						entry.Rename("CN=" + group.Name);
						entry.Properties["sAMAccountName"].Value = SamAccountName(group.Name);
					}
					WriteGroup(entry, group);
					entry.CommitChanges();
				}
				return null;
			});
		}

		public void DeleteGroup(string groupGuid)
		{
			Delete("DeleteGroup", groupGuid);
		}

		#endregion

		#region Memberships

		public void AddItemToGroup(string itemGuid, string groupGuid)
		{
			Run<object>("AddItemToGroup", RequireAdmin, () => { AddMember(itemGuid, groupGuid); return null; });
		}

		public void RemoveItemFromGroup(string itemGuid, string groupGuid)
		{
			Run<object>("RemoveItemFromGroup", RequireAdmin, () =>
			{
				using (DirectoryEntry item = Entry(itemGuid))
				using (DirectoryEntry group = Entry(groupGuid))
				{
					// The member attribute holds distinguished names, so the item's DN is what
					// gets removed.
					group.Properties["member"].Remove(item.GetProperty("distinguishedName"));
					group.CommitChanges();
				}
				return null;
			});
		}

		public List<LANDETROEntry> GetAllItemsInGroup(string groupGuid)
		{
			return Run("GetAllItemsInGroup", RequireSignedIn, () => Members(groupGuid));
		}

		public List<User> GetAllUsersInGroup(string groupGuid)
		{
			// Only the users among the members are kept; nested groups are dropped, not expanded.
			return Run("GetAllUsersInGroup", RequireSignedIn, () => Members(groupGuid).OfType<User>().ToList());
		}

		/// <summary>
		/// The groups whose member the entry is; the entry is a user or a group.
		/// </summary>
		public List<Group> GetAllGroupsForUser(string userGuid)
		{
			return Run("GetAllGroupsForUser", RequireSignedIn, () =>
			{
				using (DirectoryEntry entry = Entry(userGuid))
					return entry.Properties["memberOf"].Cast<object>().Select(dn => ReadEntry(adSettings.BaseLdapPath + dn)).OfType<Group>().ToList();
			});
		}

		#endregion

		#region Passwords

		/// <summary>
		/// Own account, or an administrator's: the old password is checked as sign-in checks it.
		/// False when it is wrong.
		/// </summary>
		public bool ResetPassword(string userName, string oldPassword, string newPassword)
		{
			// Callers count as self when their identity's Name equals userName, ignoring case.
			return Run("ResetPassword", () => RequireAdminOrSelf(identity => string.Equals(identity.Name, userName, StringComparison.OrdinalIgnoreCase)), () =>
			{
				// The new password is checked before the old one, so a rule violation faults even
				// when the old password is wrong.
				Validate(newPassword);
				if (!new Authentication(adSettings).ValidateCredentials(userName, oldPassword))
					return false;
				SetPassword(userName, newPassword);
				return true;
			});
		}

		public bool ResetPasswordElevated(string userName, string newPassword)
		{
			return Run("ResetPasswordElevated", RequireAdmin, () =>
			{
				Validate(newPassword);
				SetPassword(userName, newPassword);
				return true;
			});
		}

		/// <summary>
		/// Eight characters at least, with an upper and a lower case letter and a digit or a symbol.
		/// </summary>
		private static void Validate(string password)
		{
			PasswordValidation validation = PasswordValidation.Valid;
			// The first failing check wins: null or a 7-character value is TooShort, "abcdefgh" is
			// RequiresUpper, "ABCDEFGH" is RequiresLower, "Abcdefgh" is TooWeak because it has no
			// non-letter, and "Abcdefg1" is Valid.
			if (string.IsNullOrEmpty(password) || password.Length < 8)
				validation = PasswordValidation.TooShort;
			else if (!password.Any(char.IsUpper))
				validation = PasswordValidation.RequiresUpper;
			else if (!password.Any(char.IsLower))
				validation = PasswordValidation.RequiresLower;
			else if (!password.Any(c => !char.IsLetter(c)))
				validation = PasswordValidation.TooWeak;

			if (validation != PasswordValidation.Valid)
				throw new FaultException<LANDETRODirectoryException>(new LANDETRODirectoryException(validation), validation.ToString());
		}

		private void SetPassword(string userName, string newPassword)
		{
			// Matches on name or userPrincipalName under the users container; more than one match
			// makes SingleOrDefault throw, which Run turns into GeneralFailure.
			using (DirectoryEntry entry = Search(UsersPath, string.Format("(&(objectClass=user)(objectCategory=person)(|(name={0})(userPrincipalName={0})))", Escape(userName))).SingleOrDefault())
			{
				if (entry == null)
					throw Fault(LANDETRODirectoryError.DSSaltUserNotFound);
				try
				{
					// The salt is the entry's name, which CreateUser sets from the Username as CN,
					// so creating and resetting a password use the same salt.
					entry.Invoke("SetPassword", Secure.SecurePassword(newPassword, entry.GetProperty("name")));
				}
				catch (Exception ex)
				{
					Diagnostic.DebugError("SetPassword: Failed with {0}", Category, ex.ToString());
					// Any failure of the directory call is logged, and the client receives only
					// FailedToResetPassword.
					throw Fault(LANDETRODirectoryError.FailedToResetPassword);
				}
			}
		}

		#endregion

		#region Directory helpers

		private string UsersPath
		{
			get { return adSettings.ApplicationURL.Insert(adSettings.ApplicationURL.IndexOf("CN"), UsersContainer + ","); }
		}

		private DirectoryEntry Entry(string guidOrPath)
		{
			string path = guidOrPath.StartsWith("LDAP://", StringComparison.OrdinalIgnoreCase) ? guidOrPath : string.Format("{0}<GUID={1}>", adSettings.BaseLdapPath, guidOrPath);
			// Null user and password bind with the service's own credentials.
			return Base.Utility.Utility.GetDirectoryEntry(path, null, null, adSettings.SSLEnabled);
		}

		private List<DirectoryEntry> Search(string rootPath, string filter)
		{
			using (DirectoryEntry root = Entry(rootPath))
			using (DirectorySearcher searcher = new DirectorySearcher(root, filter))
			{
				searcher.SearchScope = SearchScope.Subtree;
				using (SearchResultCollection results = searcher.FindAll())
					return results.Cast<SearchResult>().Select(r => r.GetDirectoryEntry()).ToList();
			}
		}

		/// <summary>
		/// The user or group that the entry holds; null when there is none.
		/// </summary>
		private LANDETROEntry ReadEntry(string guidOrPath)
		{
			try
			{
				using (DirectoryEntry entry = Entry(guidOrPath))
				{
					// Reading SchemaClassName binds the entry, so an unknown GUID or DN throws
					// here and the method returns null.
					string schemaClass = entry.SchemaClassName;
					if (schemaClass == "user")
						return entry.ConvertToUser();
					// Any other class, a container for example, gives null.
					return schemaClass == "group" ? ConvertToGroup(entry) : null;
				}
			}
			catch (DirectoryServicesCOMException)
			{
				return null;
			}
		}

		private List<LANDETROEntry> Members(string groupGuid)
		{
			using (DirectoryEntry group = Entry(groupGuid))
				return group.Properties["member"].Cast<object>().Select(dn => ReadEntry(adSettings.BaseLdapPath + dn)).Where(e => e != null).ToList();
		}

		private void AddMember(string itemGuid, string groupGuid)
		{
			using (DirectoryEntry item = Entry(itemGuid))
			using (DirectoryEntry group = Entry(groupGuid))
			{
				string dn = item.GetProperty("distinguishedName");
				// An item that is already a member is skipped and nothing is committed, so adding
				// it twice changes nothing.
				if (!group.Properties["member"].Contains(dn))
				{
					group.Properties["member"].Add(dn);
					group.CommitChanges();
				}
			}
		}

		private void Delete(string operation, string guid)
		{
			Run<object>(operation, RequireAdmin, () =>
			{
				using (DirectoryEntry entry = Entry(guid))
				using (DirectoryEntry parent = entry.Parent)
					parent.Children.Remove(entry);
				return null;
			});
		}

		private string CreateUser(User user)
		{
			// Validated first, so a rejected password leaves nothing created.
			Validate(user.Password);
			using (DirectoryEntry users = Entry(UsersPath))
			using (DirectoryEntry entry = users.Children.Add("CN=" + user.Username, "user"))
			{
				entry.Properties["sAMAccountName"].Value = SamAccountName(user.Username);
				entry.Properties["userPrincipalName"].Value = user.Username;
				WriteUser(entry, user);
				// The first commit creates the object before SetPassword is invoked on it, and
				// pwdLastSet needs the second commit.
				entry.CommitChanges();
				entry.Invoke("SetPassword", Secure.SecurePassword(user.Password, user.Username));
				if (user.PasswordMustBeChanged)
					entry.Properties["pwdLastSet"].Value = 0;
				entry.CommitChanges();
				return DirectoryExtensions.ConvertedGuid(entry);
			}
		}

		private static void WriteUser(DirectoryEntry entry, User user)
		{
			Write(entry, "displayName", user.DisplayName);
			Write(entry, "givenName", user.FirstName);
			Write(entry, "sn", user.LastName);
			Write(entry, "description", user.Description);
			Write(entry, "company", user.Company);
			Write(entry, "department", user.Department);
			Write(entry, "streetAddress", user.Address);
			Write(entry, "telephoneNumber", user.Phone);
			Write(entry, "mobile", user.Mobile);
			Write(entry, "facsimileTelephoneNumber", user.Fax);
			Write(entry, "physicalDeliveryOfficeName", user.Office);
			Write(entry, "title", user.Title);
			WriteMail(entry, user.EmailAddress, user.ProxyAddresses);
			// Each write replaces the whole flag set: PasswordNeverExpires true gives 66048, false
			// gives 512.
			entry.Properties["userAccountControl"].Value = UF_NORMAL_ACCOUNT | (user.PasswordNeverExpires ? UF_DONT_EXPIRE_PASSWD : 0);
		}

		private static void WriteGroup(DirectoryEntry entry, Group group)
		{
			Write(entry, "displayName", group.DisplayName);
			Write(entry, "description", group.Description);
			WriteMail(entry, group.EmailAddress, group.ProxyAddresses);
		}

		private static void WriteMail(DirectoryEntry entry, string mail, List<string> proxyAddresses)
		{
			Write(entry, "mail", mail);
			entry.Properties["proxyAddresses"].Value = (proxyAddresses ?? new List<string>()).Where(a => !string.IsNullOrWhiteSpace(a)).Select(a => (object)("smtp:" + a.Trim())).ToArray();
		}

		private static void Write(DirectoryEntry entry, string name, string value)
		{
			// Blank or whitespace values are written as null, which clears the attribute.
			entry.Properties[name].Value = string.IsNullOrWhiteSpace(value) ? null : value;
		}

		private static string SamAccountName(string name)
		{
			// A 25-character name keeps its first 20 characters, so two long names sharing those
			// 20 get the same sAMAccountName.
			return name.Length > 20 ? name.Substring(0, 20) : name;
		}

		private static Group ConvertToGroup(DirectoryEntry entry)
		{
			return new Group
			{
				ObjectGuid = DirectoryExtensions.ConvertedGuid(entry),
				Name = entry.GetProperty("name"),
				DisplayName = entry.GetProperty("displayName"),
				Description = entry.GetProperty("description"),
				EmailAddress = entry.GetProperty("mail"),
				ProxyAddresses = entry.Properties["proxyAddresses"].Cast<object>().Select(p => p.ToString())
					.Where(p => p.StartsWith("smtp:", StringComparison.OrdinalIgnoreCase)).Select(p => p.Substring(5)).ToList()
			};
		}

		private static string Escape(string value)
		{
			StringBuilder escaped = new StringBuilder();
			// Filter metacharacters become hex escapes, so "a*(b" becomes "a\2a\28b", and null
			// becomes an empty string.
			foreach (char ch in value ?? string.Empty)
			{
				switch (ch)
				{
					case '\\': escaped.Append("\\5c"); break;
					case '*': escaped.Append("\\2a"); break;
					case '(': escaped.Append("\\28"); break;
					case ')': escaped.Append("\\29"); break;
					case '\0': escaped.Append("\\00"); break;
					default: escaped.Append(ch); break;
				}
			}
			return escaped.ToString();
		}

		#endregion

		#region Who may call

		private static void RequireAdmin()
		{
			// The union passes when the current principal is authenticated and in either role;
			// otherwise Demand throws SecurityException.
			new PrincipalPermission(null, AdminRoles[0]).Union(new PrincipalPermission(null, AdminRoles[1])).Demand();
		}

		private static void RequireSignedIn()
		{
			// Any authenticated principal passes the demand, and a principal in the Guest role is
			// then refused.
			new PrincipalPermission(null, null).Demand();
			if (Thread.CurrentPrincipal.IsInRole("Guest"))
				throw new SecurityException("A signed-in caller is required.");
		}

		/// <summary>
		/// An administrator, or the directory user that the test accepts.
		/// </summary>
		private static void RequireAdminOrSelf(Func<GFIDSIdentity, bool> isSelf)
		{
			GFIDSIdentity identity = Thread.CurrentPrincipal == null ? null : Thread.CurrentPrincipal.Identity as GFIDSIdentity;
			// A GFIDSIdentity without an error that isSelf accepts passes with no further check;
			// every other caller must pass RequireAdmin.
			if (identity == null || identity.Error != null || !isSelf(identity))
				RequireAdmin();
		}

		/// <summary>
		/// Runs an operation after its caller check: a refusal is the AccessDenied fault, an object
		/// that exists ObjectAlreadyExists, any other directory failure GeneralFailure.
		/// </summary>
		private T Run<T>(string operation, Action check, Func<T> action)
		{
			try
			{
				// Only a SecurityException becomes AccessDenied; any other exception from the
				// check leaves Run as it is.
				check();
			}
			catch (SecurityException ex)
			{
				Diagnostic.DebugWarning("{0}: refused [{1}]", Category, operation, ex.Message);
				throw Fault(LANDETRODirectoryError.AccessDenied);
			}

			try
			{
				return action();
			}
			catch (FaultException)
			{
				// This also catches typed faults, so faults raised inside the action, such as
				// those from Validate or SetPassword, reach the client unchanged.
				throw;
			}
			catch (DirectoryServicesCOMException ex) when (ex.ErrorCode == -2147019886)
			{
				// This one COM error code is reported as ObjectAlreadyExists, without logging.
				throw Fault(LANDETRODirectoryError.ObjectAlreadyExists);
			}
			catch (Exception ex)
			{
				Diagnostic.DebugError("{0}: Failed with {1}", Category, operation, ex.ToString());
				// Any other failure is logged with the full exception and reaches the client only
				// as GeneralFailure.
				throw Fault(LANDETRODirectoryError.GeneralFailure);
			}
		}

		private static FaultException<LANDETRODirectoryException> Fault(LANDETRODirectoryError error)
		{
			// The fault's reason is the error's name, and its detail carries the error's number as
			// the event id.
			return new FaultException<LANDETRODirectoryException>(new LANDETRODirectoryException(error), error.ToString());
		}

		#endregion
	}
}
