#define ENABLE_SPN
#define TRACE

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;
using LANDETRO.Directory.API;
using LANDETRO.Directory.Data;
using LANDETRO.Directory.Utilities;
using LANDETRO.Directory.WCF;

namespace LANDETRO.Directory.Installation.Starter
{
	class Program
	{
		private const string LANDETROAdminGroupName = "LANDETROAdministrators";

		private const int StartingPortNo = 60000;
		
		static void Main(string[] args)
		{
			string username = "";
			string email = "";
			string password = "";
			bool pwd_must_change = true;
			string path = "";
			string wcf_bin_path = "";
			bool login_service = false;
			bool bloch_mode = false;

			bool ex_invoked = false;

			for (int i = 0; i < args.Length; i++)
			{
				if (args[i].StartsWith("-b", StringComparison.InvariantCultureIgnoreCase))
					bloch_mode = true;

				if (args[i].StartsWith("-u=", StringComparison.InvariantCultureIgnoreCase))
					username = args[i].Substring(3).Trim();

				if (args[i].StartsWith("-e=", StringComparison.InvariantCultureIgnoreCase))
					email = args[i].Substring(3).Trim();
				
				if (args[i].StartsWith("-r=", StringComparison.InvariantCultureIgnoreCase))
					login_service = true;
				
				if (args[i].StartsWith("-c=", StringComparison.InvariantCultureIgnoreCase))
				{
					string chg_pwd_val = args[i].Trim().Substring(3);
					if (chg_pwd_val.Trim().Equals("0"))
						pwd_must_change = false;
				}
				
				if (args[i].StartsWith("-p=", StringComparison.InvariantCultureIgnoreCase))
					password = args[i].Substring(3).Trim();
				
				if (args[i].StartsWith("-f=", StringComparison.InvariantCultureIgnoreCase))
					path = args[i].Substring(3).Replace("\"", "").Trim();
				
				if (args[i].StartsWith("-wcf=", StringComparison.InvariantCultureIgnoreCase))
					wcf_bin_path = args[i].Substring(5).Replace("\"", "").Trim();
			}

			if (args.Length == 0)
			{
				username = "Administrator";
				email = "administrator@directory.example";
				password = System.Configuration.ConfigurationManager.AppSettings["DefaultAdminPassword"];
				path = Path.Combine(System.IO.Directory.GetParent(Assembly.GetAssembly(typeof(Program)).Location).Parent.Parent.FullName, "UI");
				wcf_bin_path =
					Path.Combine(System.IO.Directory.GetParent(Assembly.GetAssembly(typeof(Program)).Location).Parent.Parent.FullName,
					             "Directory");
				
				ex_invoked = true;
				
				File.AppendAllText("def_admin.txt", path);
				File.AppendAllText("def_admin.txt", wcf_bin_path);
			}


			if (!string.IsNullOrWhiteSpace(username) && !string.IsNullOrWhiteSpace(email) && !string.IsNullOrWhiteSpace(password) && !string.IsNullOrWhiteSpace(path))
			{
				if (File.Exists(Path.Combine(path, "Settings", "WCFClientSettings.xml")))
				{
					Console.WriteLine(string.Format("Creating user {0}...", username));

					try
					{
						List<User> existing_users = null;
						List<Group> landetro_admin_groups = null;
						string landetro_admin_guid = "";

						WCFEnvironment.ClientSettingsPath = Path.Combine(path, "Settings");
						WindowsPrincipal identity = new WindowsPrincipal(WindowsIdentity.GetCurrent());
						Thread.CurrentPrincipal = identity;

						// CREATE CLIENT PROXY.
						try
						{
							using (WCFClient<IManagement> client = new WCFClient<IManagement>(AuthenticationType.Windows))
							{
								Console.WriteLine("Created WCFClient instance...");

								landetro_admin_groups = client.Client.GetAllGroups(LANDETROAdminGroupName);
							}
						}
						catch
						{
							Console.WriteLine("Failed retrieving groups!");
							throw;
						}

						for (int count = 0; count < landetro_admin_groups.Count; count++)
						{
							if (landetro_admin_groups[count].Name.Equals(LANDETROAdminGroupName, StringComparison.InvariantCultureIgnoreCase))
							{
								landetro_admin_guid = landetro_admin_groups[count].ObjectGuid;
								break;
							}
						}

						if (!string.IsNullOrWhiteSpace(landetro_admin_guid))
						{
							// CHECK FOR EXISTING ADMIN USERS.
							try
							{
								using (WCFClient<IManagement> client = new WCFClient<IManagement>(AuthenticationType.Windows))
								{
									existing_users = client.Client.GetAllUsersInGroup(landetro_admin_guid);
								}
							}
							catch
							{
								Console.WriteLine("Failed checking for admin users!");
								throw;
							}

							if (existing_users == null || existing_users.Count == 0)
							{
								// CREATE CLIENT PROXY.
								try
								{
									using (WCFClient<IManagement> client = new WCFClient<IManagement>(AuthenticationType.Windows))
									{
										client.Client.AddUserWithGroups(new User() { DisplayName = username, Username = username, EmailAddress = email, Password = password, PasswordMustBeChanged = pwd_must_change }, new[] { landetro_admin_guid });
										Console.WriteLine("OK!");
									}
								}
								catch
								{
									Console.WriteLine("Failed creating user!");
									throw;
								}
							}
							else
							{
								Console.WriteLine("Admin already exists!");
							}
						}
						else
						{
							Console.WriteLine("GUID not found!");
						}
					}
					catch (Exception ex1)
					{
						Console.WriteLine(string.Format("Process failed: {0}", ex1));
					}
				}
				else
				{
					Console.WriteLine("Settings not found!");
				}
			}
			else if (!string.IsNullOrWhiteSpace(password))
			{
				NET_API_STATUS validity = NET_API_STATUS.NERR_Success;
				if (password.Trim().Length >= 6)
				{
					bool has_digit = false;
					bool has_letter = false;
					for (int i = 0; i < password.Length; i++)
					{
						int temp;
						if (int.TryParse(password[i].ToString(), out temp))
						{
							has_digit = true;
						}
						else if (char.IsLetter(password[i]))
						{
							has_letter = true;
						}

						if (has_letter && has_digit)
							break;
					}

					if (has_letter && has_digit != false)
					{
						validity = LocalPolicyHelpers.ValidatePasswordWithLocalPolicy(password);
					}
					else
					{
						validity = NET_API_STATUS.NERR_PasswordNotComplexEnough;
					}
				}
				else
				{
					validity = NET_API_STATUS.NERR_PasswordTooShort;
				}

				if (!string.IsNullOrWhiteSpace(path))
				{
					File.WriteAllText(path, string.Format("Password Status:{0}", validity.ToString()));
				}
				Console.WriteLine(string.Format("Password Status:{0}", validity.ToString()));
			}
			else
			{
				if (login_service)
				{
					// get a list of all network connections
					var ipGlobalProperties = IPGlobalProperties.GetIPGlobalProperties();

					var ipEndPoints = new List<IPEndPoint>();
					ipEndPoints.AddRange(ipGlobalProperties.GetActiveTcpListeners());
					ipEndPoints.AddRange(ipGlobalProperties.GetActiveUdpListeners());

					int default_directory_port = 389;
					int default_ldaps_port = 636;
					foreach (IPEndPoint endPoint in ipEndPoints)
					{
						if (endPoint.Port == default_directory_port)
						{
							default_directory_port = StartingPortNo;
							break;
						}
					}
					foreach (IPEndPoint endPoint in ipEndPoints)
					{
						if (endPoint.Port == default_ldaps_port)
						{
							default_ldaps_port = StartingPortNo;
							break;
						}
					}

					bool in_use = false;
					if (default_directory_port == StartingPortNo)
					{
						for (int i = StartingPortNo; i <= IPEndPoint.MaxPort; i++)
						{
							in_use = false;
							foreach (IPEndPoint endPoint in ipEndPoints)
							{
								if (endPoint.Port == i)
								{
									in_use = true;
									break;
								}
							}
							if (!in_use)
							{
								default_directory_port = i;
								break;
							}
						}
					}
					in_use = false;
					if (default_ldaps_port == StartingPortNo)
					{
						for (int i = StartingPortNo; i <= IPEndPoint.MaxPort; i++)
						{
							in_use = false;
							if (i != default_directory_port)
							{
								foreach (IPEndPoint endPoint in ipEndPoints)
								{
									if (endPoint.Port == i)
									{
										in_use = true;
										break;
									}
								}
								if (!in_use)
								{
									default_ldaps_port = i;
									break;
								}
							}
						}
					}

					if (!string.IsNullOrWhiteSpace(path))
					{
						File.WriteAllText(path, string.Format("Ports:{0}|{1}", default_directory_port, default_ldaps_port));
					}
					Console.WriteLine(string.Format("Ports:{0}|{1}", default_directory_port, default_ldaps_port));
				}
				else if (bloch_mode)
				{
					var adminsSid = new SecurityIdentifier("S-1-5-32-544");
					var admins = (NTAccount)adminsSid.Translate(typeof(NTAccount));

					if (!string.IsNullOrWhiteSpace(path))
					{
						File.WriteAllText(path, admins.ToString(), System.Text.Encoding.Unicode);
					}

					Console.WriteLine(admins.ToString());
				}
				else
				{
					Console.WriteLine("Required arguments missing!");
				}
			}

			SetLANDETROCommonWCFPort(wcf_bin_path, ex_invoked);

			if (!ex_invoked)
				EnableTCPPortSharing();
		}
		
		#region TCP-PS

		private static void EnableTCPPortSharing()
		{
			var tcpService = "NetTcpPortSharing";
			var service = new ServiceController(tcpService);

			if (service.Status != ServiceControllerStatus.Running)
			{
				string arguments = string.Format(CultureInfo.InvariantCulture, "config {0} start= {1}", tcpService, "auto");
				using (var process = Process.Start("sc.exe", arguments))
					process.WaitForExit();

				try
				{
					service.Start();
				}
				catch (Exception ex)
				{
					Trace.WriteLine("error: Failed to start service");
					Trace.WriteLine(string.Format("error: Failed to start service \"{0}\", reason: {1}", tcpService, ex));
					switch (service.Status)
					{
						case ServiceControllerStatus.ContinuePending:
							Trace.WriteLine("error: Service's status: ContinuePending");
							break;
						case ServiceControllerStatus.PausePending:
							Trace.WriteLine("error: Service's status: PausePending");
							break;
						case ServiceControllerStatus.Paused:
							Trace.WriteLine("error: Service's status: Paused");
							break;
						case ServiceControllerStatus.Running:
							Trace.WriteLine("error: Service's status: Running");
							break;
						case ServiceControllerStatus.StartPending:
							Trace.WriteLine("error: Service's status: StartPending");
							break;
						case ServiceControllerStatus.StopPending:
							Trace.WriteLine("error: Service's status: StopPending");
							break;
						case ServiceControllerStatus.Stopped:
							Trace.WriteLine("error: Service's status: Stopped");
							break;
						default:
							break;
					}
				}
			}
		}

		#endregion

#if ENABLE_SPN
		private static void SetLANDETROCommonWCFPort(string path, bool ex_invoked)
		{
			int starter = 61000;
			int common_wcf_bin_port = -1;
			bool in_use;

			// get a list of all network connections
			var ipGlobalProperties = IPGlobalProperties.GetIPGlobalProperties();

			var ipEndPoints = new List<IPEndPoint>();
			ipEndPoints.AddRange(ipGlobalProperties.GetActiveTcpListeners());
			ipEndPoints.AddRange(ipGlobalProperties.GetActiveUdpListeners());

			for (int i = starter; i <= IPEndPoint.MaxPort; i++)
			{
				in_use = false;
				foreach (var endPoint in ipEndPoints)
				{
					if (endPoint.Port == i)
					{
						in_use = true;
						break;
					}
				}
				if (!in_use)
				{
					common_wcf_bin_port = i;
					break;
				}
			}			
			
			// Ex Flow.
			if (ex_invoked)
			{
                string file_path = Path.Combine(path, "Data", "LANDETRO.Common.WCF.xml");

				if (!File.Exists(file_path))
					return;

				string[] contents = File.ReadAllLines(file_path);
				foreach (string txt in contents)
				{
					// Access point is already set.
					if (txt.Contains("<AppPort>") && !txt.Contains("-1"))
					{
						return;
					}
				}

				// Write.
				if (common_wcf_bin_port != -1)
				{
                    using (StreamWriter file = new StreamWriter(file_path))
					{
						for (int i = 1; i <= contents.Length; i++)
						{
							if (contents[i - 1].Contains("<AppPort>"))
								file.WriteLine("  <AppPort>" + common_wcf_bin_port.ToString() + "</AppPort>");
							else
								file.WriteLine(contents[i - 1]);
						}
					}
				}
			}
				// New Flow.
			else if (!string.IsNullOrWhiteSpace(path))
			{
				File.WriteAllText(path, string.Format("Ports:{0}", common_wcf_bin_port));
			}
		}
#endif
	}
}
