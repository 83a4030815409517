/*
 * Authenticates users against Active Directory and publishes that check as a WCF service. Settings
 * come from the application settings and an XML settings file, and are validated before use.
 * Authenticate first finds the user with a lookup that passes no username or password, rejects
 * locked accounts, then binds again with the caller's transformed password and reads the user
 * back. Admin membership is then checked through the user's memberOf values. Init publishes the
 * service, Stop shuts the host down, and directory failures reach callers as FaultExceptions that
 * carry a LANDETRODirectoryError code.
 */
using LANDETRO.Directory.API;
using LANDETRO.Directory.Base;
using LANDETRO.Directory.Base.Utility;
using LANDETRO.Directory.Data;
using ML.Svc;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.DirectoryServices;
using System.IO;
using System.IdentityModel.Policy;
using System.Security.Principal;
using System.ServiceModel;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace LANDETRO.Directory.Security
{
	/// <summary>
	/// One instance serves all calls, and calls may run at the same time, so every field is shared
	/// across threads; lazily set fields such as category and isWindowsServer2003 may be computed
	/// more than once, each time to the same value.
	/// </summary>
	[ServiceBehavior(
		ConcurrencyMode = ConcurrencyMode.Multiple,
		InstanceContextMode = InstanceContextMode.Single,
		MaxItemsInObjectGraph = int.MaxValue
	)]
	public class Authentication : MarshalByRefObject, IServicePlugin, ISecurity
	{
		/// <summary>
		/// Combined either with the SettingsDir app setting or with the current working directory
		/// in LoadSettings.
		/// </summary>
		private const string SettingsFileName = "ADSettings.xml";
		/// <summary>
		/// Compared with each group's "name" property using string.Equals, which is ordinal and
		/// case-sensitive.
		/// </summary>
		private const string LANDETROAdminGroupName = "LANDETROAdministrators";
		private string category;
		private ServiceHost serviceHost;
		private ADSettings adSettings;

		/// <summary>
		/// Null until IsWindowsServer2003 is first read; after that it caches the result of the OS
		/// version check.
		/// </summary>
		private bool? isWindowsServer2003;

		private string Category
		{
			get
			{
				if (string.IsNullOrWhiteSpace(this.category))
				{
					// Removes slashes and dashes from the AppDomain name, e.g. "My-App/1" gives
					// "LANDETRODirectoryAuthenticationMyApp1"; the result is passed as the
					// category to every Diagnostic call.
					category = "LANDETRODirectoryAuthentication" + Thread.GetDomain().FriendlyName.Replace("/", "").Replace("-", "");
				}

				return category;
			}
		}

		public bool IsWindowsServer2003
		{
			get
			{
				if (!this.isWindowsServer2003.HasValue)
				{
					// True only for version 5.2; 6.1 or 5.1, for example, gives false.
					this.isWindowsServer2003 = (Environment.OSVersion.Version.Major == 5) && (Environment.OSVersion.Version.Minor == 2);

					Diagnostic.Debug("Is2003: [{0}] with version [{1}], [{2}]", this.Category, this.isWindowsServer2003.Value.ToString(), Environment.OSVersion.Version.Major.ToString(), Environment.OSVersion.Version.Minor.ToString());
				}

				return this.isWindowsServer2003.Value;
			}
		}

		/// <summary>
		/// Supplies the AuthenticationTypes for the user binds in Authenticate and
		/// ValidateCredentials; ValidateADSettings derives it from SSLEnabled, and the setter can
		/// replace it afterwards.
		/// </summary>
		public AuthenticationTypes AuthType
		{
			get
			{
				Diagnostic.Debug("Using Auth Type: [{0}]", this.Category, this.authType.ToString());

				return this.authType;
			}
			set
			{
				authType = value;
			}
		}

		private AuthenticationTypes authType;

		/// <summary>
		/// These defaults stay in force when the matching app settings are missing, and also
		/// whenever the ADSettings constructor is used.
		/// </summary>
		private int tcpPortNumber = 0;
		private string pluginName = "DSSecurity";
		private bool infiniteTimeout = false;
		private bool mixedMode = false;

		/// <summary>
		/// Skips the app settings entirely, so the plugin name, port and flags keep their defaults;
		/// throws a fault if adSettings fails validation.
		/// </summary>
		public Authentication(ADSettings adSettings)
		{
			this.adSettings = adSettings;
			ValidateADSettings();
		}

		/// <summary>
		/// Reads everything from configuration and throws an ADSettingsIsCorrupt fault if the
		/// settings file does not validate.
		/// </summary>
		public Authentication()
		{
			Diagnostic.Debug("Ctor: Authentication >>", Category);
			this.LoadSettings();
			Diagnostic.Debug("Ctor: Authentication <<", Category);
		}

		/// <summary>
		/// Loads the settings.
		/// </summary>
		private void LoadSettings()
		{
			string pluginName = ConfigurationManager.AppSettings["WCFSecurityPluginName"];

			if (!string.IsNullOrEmpty(pluginName))
			{
				this.pluginName = pluginName;
				Diagnostic.Debug("LoadSettings: Overriden endpoint to [{0}]", Category, this.pluginName);
			}

			int tcpPortNumber = 0;
			// A missing or non-numeric value leaves 0, and the > 0 check also ignores negative
			// ports.
			int.TryParse(ConfigurationManager.AppSettings["WCFSecurityTCPPortNumber"], out tcpPortNumber);

			if (tcpPortNumber > 0)
			{
				this.tcpPortNumber = tcpPortNumber;
				Diagnostic.Debug("LoadSettings: Overriden endpoint to [{0}]", Category, this.tcpPortNumber.ToString());
			}

			bool infiniteTimeout = false;
			// Only a value that parses as true changes the field, since false is already the
			// default; the same holds for mixed mode below.
			bool.TryParse(ConfigurationManager.AppSettings["WCFSecurityInfiniteTimeout"], out infiniteTimeout);

			if (infiniteTimeout)
			{
				this.infiniteTimeout = infiniteTimeout;
				Diagnostic.Debug("LoadSettings: Overriden endpoint to [{0}]", Category, this.infiniteTimeout.ToString());
			}

			bool mixedMode = false;
			bool.TryParse(ConfigurationManager.AppSettings["WCFSecurityMixedMode"], out mixedMode);

			if (mixedMode)
			{
				this.mixedMode = mixedMode;
				Diagnostic.Debug("LoadSettings: Overriden endpoint to [{0}]", Category, this.mixedMode.ToString());
			}

			string settingsDir = ConfigurationManager.AppSettings["SettingsDir"];
			string settingsPath = string.Empty;

			if (!string.IsNullOrEmpty(settingsDir))
			{
				// E.g. SettingsDir "C:\cfg" gives "C:\cfg\ADSettings.xml".
				settingsPath = Path.Combine(settingsDir, SettingsFileName);
				Diagnostic.Debug("LoadSettings: Overrided settings path to [{0}]", Category, settingsPath);
			}
			else
				settingsPath = string.IsNullOrEmpty(settingsPath) ? Path.Combine(System.IO.Directory.GetCurrentDirectory(), SettingsFileName) : settingsPath;

			adSettings = ADSettings.Read(settingsPath);
			// Validation also rejects a null result from ADSettings.Read.
			ValidateADSettings();
		}

		/// <summary>
		/// Validates the ad settings.
		/// </summary>
		private void ValidateADSettings()
		{
			// Hostname and BaseDN must be non-empty and ActivePortNumber must be positive,
			// otherwise the instance cannot be built.
			if (adSettings == null || string.IsNullOrEmpty(adSettings.Hostname) || string.IsNullOrEmpty(adSettings.BaseDN) ||
				adSettings.ActivePortNumber <= 0)
				throw new FaultException<LANDETRODirectoryException>(new LANDETRODirectoryException(LANDETRODirectoryError.ADSettingsIsCorrupt), "Settings file is in an invalid state. Missing data.");

			// The only place authType is derived from the settings.
			this.authType = adSettings.SSLEnabled ? AuthenticationTypes.SecureSocketsLayer : AuthenticationTypes.None;
		}

		/// <summary>
		/// Gets a directory entry object to be used for binding based on connection params
		/// </summary>
		/// <param name="server">Domain to communicate with</param>
		/// <returns>Directory Entry for that location</returns>
		private DirectoryEntry GetDirectoryEntry(string server)
		{
			// Passes null username and password, so each lookup in this class that goes through
			// here uses no caller credentials.
			return Utility.GetDirectoryEntry(server, null, null, adSettings.SSLEnabled);
		}

		/// <summary>
		/// Escapes a value so that it can be placed safely inside an LDAP search filter.
		/// </summary>
		/// <param name="value">The raw value.</param>
		/// <returns>The escaped value.</returns>
		private static string EscapeLdapFilterValue(string value)
		{
			if (string.IsNullOrEmpty(value))
				return value;

			StringBuilder escaped = new StringBuilder(value.Length);

			foreach (char ch in value)
			{
				// Every other character, including non-ASCII, is copied as is.
				switch (ch)
				{
					case '\\':
						escaped.Append("\\5c");
						break;
					case '*':
						escaped.Append("\\2a");
						break;
					case '(':
						escaped.Append("\\28");
						break;
					case ')':
						escaped.Append("\\29");
						break;
					case '\0':
						escaped.Append("\\00");
						break;
					default:
						escaped.Append(ch);
						break;
				}
			}

			return escaped.ToString();
		}

		/// <summary>
		/// Binds to the user by GUID and turns any failure into a GeneralFailure fault.
		/// </summary>
		public DateTime GetLastPwdSet(string userGuid)
		{
			DateTime lastPwdSet = DateTime.MinValue;

			try
			{
				// The GUID form is appended straight after BaseLdapPath, with no separator added.
				using (DirectoryEntry userDE = GetDirectoryEntry(string.Format("{0}<GUID={1}>", adSettings.BaseLdapPath, userGuid)))
				{
					lastPwdSet = userDE.GetLastPwdSet();
				}
			}
			catch (Exception ex)
			{
				Diagnostic.DebugError("GetLastPwdSet: Failed with {0}", Category, ex.ToString());
				throw new FaultException<LANDETRODirectoryException>(new LANDETRODirectoryException(LANDETRODirectoryError.GeneralFailure),
				                                                ex.Message);
			}

			return lastPwdSet;
		}

		/// <summary>
		/// Checks only the group DNs listed in the user's memberOf values, binding to each group in
		/// turn and stopping at the first whose name matches.
		/// </summary>
		private bool IsUserInGroup(string userGuid, string groupName)
		{
			Diagnostic.Debug("IsUserInGroup: With userGuid [{0}]>>", Category, userGuid);
			bool foundGroup = false;

			try
			{
				using (DirectoryEntry userDE = GetDirectoryEntry(string.Format("{0}<GUID={1}>", adSettings.BaseLdapPath, userGuid)))
				{
					// Loads the user's properties; an unknown GUID or failed bind throws here and
					// becomes a GeneralFailure fault.
					userDE.RefreshCache();

					PropertyValueCollection propertyValues = userDE.Properties["memberOf"];

					foreach (var pValue in propertyValues)
					{
						if (pValue != null)
						{
							// The group path is BaseLdapPath followed directly by the DN taken
							// from memberOf.
							using (DirectoryEntry groupDE = GetDirectoryEntry(string.Format("{0}{1}", adSettings.BaseLdapPath, (pValue).ToString())))
							{
								if (groupDE != null)
								{
									string returnedGroupName = groupDE.GetProperty("name");

									if (!string.IsNullOrEmpty(returnedGroupName) && returnedGroupName.Equals(groupName))
									{
										foundGroup = true;
										// Leaves the loop early; the using blocks still dispose
										// both entries.
										break;
									}
								}
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				Diagnostic.DebugError("GetAllGroupsForUser: Failed with {0}", Category, ex.ToString());
				throw new FaultException<LANDETRODirectoryException>(new LANDETRODirectoryException(LANDETRODirectoryError.GeneralFailure), ex.Message);
			}

			Diagnostic.Debug("IsUserInGroup: Result [{0}]<<", Category, foundGroup.ToString());
			return foundGroup;
		}

		public User GetSaltUser(string searchCriteria)
		{
			User saltUser = null;

			try
			{
				using (DirectoryEntry directoryEntry = GetDirectoryEntry(adSettings.ApplicationURL.Insert(adSettings.ApplicationURL.IndexOf("CN"), "CN=LANDETROUsers" + ",")))
				{
					directoryEntry.RefreshCache();

					using (DirectorySearcher directorySearcher = new DirectorySearcher(directoryEntry))
					{
						// Matches either the account's name or its userPrincipalName.
						directorySearcher.Filter =
							string.Format(
								"(&(objectClass=user)(objectCategory=person)(|(name={0})(userPrincipalName={0})))",
								EscapeLdapFilterValue(searchCriteria));

						directorySearcher.SearchScope = SearchScope.Subtree;

						using (SearchResultCollection results = directorySearcher.FindAll())
						{
							// Zero matches or more than one leave saltUser null, which callers
							// treat as an unknown user.
							if (results.Count == 1)
							{
								using (DirectoryEntry entry = results[0].GetDirectoryEntry())
									saltUser = entry.ConvertToUser();
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				Diagnostic.DebugError("GetSaltUser: Failed with {0}", Category, ex.ToString());
				throw new FaultException<LANDETRODirectoryException>(new LANDETRODirectoryException(LANDETRODirectoryError.GeneralFailure), ex.Message);
			}

			return saltUser;
		}

		public GFIDSPrincipal Authenticate(string username, string password)
		{
			GFIDSPrincipal returnUser = null;

			// Lookup errors reach the caller as GeneralFailure faults, not as bad-credential
			// faults.
			User saltUser = GetSaltUser(username);


			if (saltUser == null)
				return null;

			// The lock is checked before any bind with the password is tried.
			if (saltUser.IsLocked)
			{
				Diagnostic.DebugError("Authenticate: User [{0}] is locked out. Unlock account. ", Category, username);
				throw new FaultException<LANDETRODirectoryException>(new LANDETRODirectoryException(LANDETRODirectoryError.UserAccountLocked), "Account is locked out");
			}

			// The bind uses this value derived from the password and the found username, while the
			// identity below receives the password as given.
			string securePassword = Secure.SecurePassword(password, saltUser.Username);

			//get the user info

			try
			{
				// Binds at ApplicationURL as the found user; RefreshCache forces the bind, so
				// wrong credentials throw there.
				using (DirectoryEntry directoryEntry = new DirectoryEntry(adSettings.ApplicationURL,
				                                                          saltUser.Username,
				                                                          securePassword,
				                                                          AuthType))
				{
					directoryEntry.RefreshCache();

					using (DirectorySearcher directorySearcher = new DirectorySearcher(directoryEntry))
					{
						directorySearcher.Filter =
							string.Format(
								"(&(objectClass=user)(objectCategory=person)(|(name={0})(userPrincipalName={0})))",
								EscapeLdapFilterValue(username));

						directorySearcher.SearchScope = SearchScope.Subtree;

						using (SearchResultCollection results = directorySearcher.FindAll())
						{
							// Unless exactly one entry matches, returnUser stays null and null is
							// returned.
							if (results.Count == 1)
							{
								//we should only find one user

								User user;
								using (DirectoryEntry entry = results[0].GetDirectoryEntry())
									user = entry.ConvertToUser();

								GFIDSIdentity identity = new GFIDSIdentity(user.Username, password,
								                                           user.DisplayName, user.ObjectGuid, user.EmailAddress, this);

								List<string> userRoles = new List<string>();

								// The group check runs through GetDirectoryEntry, without the
								// user's credentials, and grants the role name
								// "LANDETROAdministrator", which differs from the group name.
								if (IsUserInGroup(user.ObjectGuid, LANDETROAdminGroupName))
									userRoles.Add("LANDETROAdministrator");

								returnUser = new GFIDSPrincipal(identity, userRoles);
							}
						}
					}
				}
			}
			catch (DirectoryServicesCOMException dsEx)
			{
				// The LDAP error code is consulted only when the looked-up user is already
				// flagged: "532" gives ExpiredPassword and "773" gives UserPasswordMustBeChanged;
				// any other code, or no flag, falls through to BadUserNameAndOrPassword.
				if (saltUser.IsExpired || saltUser.PasswordMustBeChanged)
				{
					string ldapErrorCode = Utility.RetrieveLDAPErrorCodeFromMessage(dsEx.ExtendedErrorMessage);

					if (ldapErrorCode.Equals("532"))
					{
						Diagnostic.DebugError("Authenticate: User [{0}] is expired. Reset password. ", Category, username);
						throw new FaultException<LANDETRODirectoryException>(new LANDETRODirectoryException(LANDETRODirectoryError.ExpiredPassword), "Password is expired");
					}

					if (ldapErrorCode.Equals("773"))
					{
						Diagnostic.DebugError("Authenticate: User [{0}]'s password has been flagged to be changed on next logon. Reset password. ", Category, username);
						throw new FaultException<LANDETRODirectoryException>(new LANDETRODirectoryException(LANDETRODirectoryError.UserPasswordMustBeChanged), "Password has been flagged to be changed on next logon");
					}
				}

				Diagnostic.DebugError("Authenticate: FailedC with {0}", Category, dsEx.ToString());
				throw new FaultException<LANDETRODirectoryException>(new LANDETRODirectoryException(LANDETRODirectoryError.BadUserNameAndOrPassword), "Bad user name and/or password");
			}
			catch (COMException)
			{
				// DirectoryServicesCOMException derives from COMException and is caught first, so
				// this handles only other COM failures; on version 5.2 the user's flags choose the
				// fault, and otherwise the original exception is rethrown unwrapped.
				if (IsWindowsServer2003)
				{
					Diagnostic.Debug("Authenticate: Failed on Win2003....performing further checks", this.Category);

					if (saltUser.PasswordMustBeChanged)
					{
						Diagnostic.DebugError("Authenticate: User [{0}]'s password found flagged to be changed on next logon on Win2003. Reset password. ", Category, username);
						throw new FaultException<LANDETRODirectoryException>(new LANDETRODirectoryException(LANDETRODirectoryError.UserPasswordMustBeChanged), "Password has been flagged to be changed on next logon");
					}

					if (saltUser.IsExpired)
					{
						Diagnostic.DebugError("Authenticate: User [{0}]'s password found to be expired. Reset password. ", Category, username);
						throw new FaultException<LANDETRODirectoryException>(new LANDETRODirectoryException(LANDETRODirectoryError.ExpiredPassword), "Password is expired");
					}
				}

				throw;
			}
			catch (FaultException)
			{
				// Lets faults raised inside the try, such as those from IsUserInGroup, pass
				// through unchanged instead of being rewrapped by the general handler below.
				throw;
			}
			catch (Exception ex)
			{
				Diagnostic.DebugError("Authenticate: Failed with {0}", Category, ex.ToString());
				// The fault message carries the full exception text, stack trace included.
				throw new FaultException<LANDETRODirectoryException>(new LANDETRODirectoryException(LANDETRODirectoryError.BadUserNameAndOrPassword), ex.ToString());
			}

			return returnUser;
		}

		/// <summary>
		/// Performs only the bind, with no search and no role lookup; bind failures return false
		/// instead of throwing, except that a flagged user failing with "532" or "773" counts as
		/// valid.
		/// </summary>
		public bool ValidateCredentials(User saltUser, string password)
		{
			bool isValid = false;

			if (saltUser == null)
				return false;

			string securePassword = Secure.SecurePassword(password, saltUser.Username);

			//validate the credentials

			try
			{
				using (DirectoryEntry directoryEntry = new DirectoryEntry(adSettings.RootDSE,
				                                                          saltUser.Username,
				                                                          securePassword,
				                                                          AuthType))
				{
					// Reading Guid forces the bind, so bad credentials throw here.
					Guid guid = directoryEntry.Guid;

					isValid = true;
				}
			}
			catch (DirectoryServicesCOMException dsEx)
			{
				// When neither flag is set, a directory error returns false without logging.
				if (saltUser.IsExpired || saltUser.PasswordMustBeChanged)
				{
					//meaning their password expired/need to change at logon because bind failed, but credentials are right
					string ldapErrorCode = Utility.RetrieveLDAPErrorCodeFromMessage(dsEx.ExtendedErrorMessage);

					if (ldapErrorCode.Equals("532") ||
					    ldapErrorCode.Equals("773"))
					{
						isValid = true;
					}
					else
						Diagnostic.DebugWarning("ValidateCredentials: FailedC with {0}", Category, dsEx.ToString());
				}
			}
			catch (Exception ex)
			{
				Diagnostic.DebugWarning("ValidateCredentials: Failed with {0}", Category, ex.ToString());
				isValid = false;
			}

			return isValid;
		}

		public bool ValidateCredentials(string username, string password)
		{
			// A failed lookup throws a fault from GetSaltUser instead of returning false.
			User saltUser = GetSaltUser(username);
			
			if (saltUser == null)
				return false;

			return ValidateCredentials(saltUser, password);
		}

		#region IServicePlugin Members

		/// <summary>
		/// The name passed to WCFPublisher when publishing; it is either "DSSecurity" or the
		/// WCFSecurityPluginName app setting.
		/// </summary>
		public string GetPluginName()
		{
			return pluginName;
		}

		#endregion

		#region MarshalByRefObject members

		/// <summary>
		/// Returning null gives the remoted object an unlimited lease, so it is never collected
		/// while the domain lives.
		/// </summary>
		public override object InitializeLifetimeService()
		{
			return null;
		}

		#endregion

		#region ISecure Members

		/// <summary>
		/// Inits the specified host.
		/// </summary>
		/// <param name="host">The host.</param>
		public bool Init(IServiceHost host)
		{
			// Gives the domain's threads a principal carrying the "System" role; any failure here,
			// such as a principal already set for the domain, is only logged and publishing still
			// goes ahead.
			try
			{
				Diagnostic.Debug("Init: Initializing >>", Category);

				AppDomain myDomain = AppDomain.CurrentDomain;
				WindowsIdentity winId = WindowsIdentity.GetCurrent();
				string[] roles = new string[] { "System" };
				GenericPrincipal adminPrincipal = new GenericPrincipal(winId, roles);
				myDomain.SetThreadPrincipal(adminPrincipal);
			}
			catch (Exception ex)
			{
				Diagnostic.DebugWarning("Init: Skipping principal setting - [{0}]", Category, ex.ToString());
			}

			// Uses the port and the timeout and mixed-mode flags read in LoadSettings; a null host
			// means publishing failed and Init returns false.
			serviceHost = WCFPublisher.PublishAssemblyOverWCF(typeof(Authentication),
			                                                  typeof(ISecurity),
			                                                  new IAuthorizationPolicy[] { new LANDETROAuthorizationPolicy() },
			                                                  new LANDETROAuthenticationManager(pluginName),
			                                                  pluginName,
			                                                  tcpPortNumber,
			                                                  infiniteTimeout,
			                                                  mixedMode);

			if (serviceHost == null)
			{
				Diagnostic.DebugError(
					"Init: Could not publish over WCF <<", Category);
				return false;
			}

			Diagnostic.Debug("Init: Successfully published over WCF <<", Category);
			return true;
		}

		/// <summary>
		/// Starts this instance.
		/// </summary>
		public bool Start()
		{
			// Does nothing, since publishing already happens in Init.
			return true;
		}

		/// <summary>
		/// Stops the service host.
		/// </summary>
		public void Stop()
		{
			Diagnostic.Debug("Stop: Stopping Authentication service host >>", Category);
			// serviceHost is still null if Init was never called or failed to publish.
			WCFPublisher.StopServiceHost(serviceHost);
			Diagnostic.Debug("Stop: Stopped <<", Category);
		}

		#endregion

		/// <summary>
		/// Checks no password and only builds roles from group membership; any failure, including
		/// the GeneralFailure faults from IsUserInGroup, is rewrapped as BadUserNameAndOrPassword.
		/// </summary>
		public IPrincipal Authenticate(GFIDSIdentity identity)
		{
			GFIDSPrincipal returnUser = null;
			try
			{
				List<string> userRoles = new List<string>();

				if (IsUserInGroup(identity.Guid, LANDETROAdminGroupName))
					userRoles.Add("LANDETROAdministrator");

				returnUser = new GFIDSPrincipal(identity, userRoles);
			}
			catch (Exception ex)
			{
				Diagnostic.DebugError("AuthenticateIdentity: Failed with {0}", Category, ex.ToString());
				throw new FaultException<LANDETRODirectoryException>(new LANDETRODirectoryException(LANDETRODirectoryError.BadUserNameAndOrPassword), ex.ToString());
			}

			return returnUser;
		}
	}
}
