/*
 * Decides, for each incoming WCF message, which principal to store in the message's "Principal"
 * property, based on which custom header the message carries. A header holding a Windows account
 * name is checked against the built-in Administrators role through a Windows logon identity. If
 * that throws, the check falls back to walking the machine's Administrators group through the
 * WinNT directory provider. A forms header holding a GFIDSIdentity is either revalidated or
 * authenticated by name and password through the shared Authentication object. With neither
 * header, the shared guest principal is used. The incoming policies are returned unchanged, so
 * failures travel as GFIDSPrincipal errors instead of rejected messages.
 */
using System.IdentityModel.Claims;
using System.IdentityModel.Policy;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Security.Principal;
using LANDETRO.Directory.Data;
using System;
using System.Text;
using System.Diagnostics;
using System.DirectoryServices;
using LANDETRO.Directory.Base;

namespace LANDETRO.Directory.Security
{
    /// <summary>
    /// Never throws to reject a caller; each failure is recorded as a GFIDSPrincipal whose identity
    /// carries a GFIDSError, which LANDETROAuthorizationPolicy later turns into a fault.
    /// </summary>
    public class LANDETROAuthenticationManager : ServiceAuthenticationManager
    {
        /// <summary>
        /// One Authentication instance serves forms logins, revalidation and password-date lookups
        /// for every message handled by this manager.
        /// </summary>
        Authentication authentication;
        /// <summary>
        /// Both principals wrap the identity of the process running the service, not the caller;
        /// only the roles differ (app name plus "LocalAdmin" or "Guest"), and each instance is
        /// shared across all messages.
        /// </summary>
        public GenericPrincipal AdminPrincipal { get; set; }
        public GenericPrincipal GuestPrincipal { get; set; }
        public LANDETROAuthenticationManager(string appName)
        {
            WindowsIdentity wIdentity = WindowsIdentity.GetCurrent();
            AdminPrincipal = new GenericPrincipal(wIdentity, new string[] { appName, "LocalAdmin" });

            WindowsIdentity gIdentity = WindowsIdentity.GetCurrent();
            GuestPrincipal = new GenericPrincipal(gIdentity, new string[] { appName, "Guest" });

            authentication = new Authentication();
        }

        public override ReadOnlyCollection<IAuthorizationPolicy> Authenticate(ReadOnlyCollection<IAuthorizationPolicy> authPolicy, Uri listenUri, ref Message message)
        {
            // FindHeader returns -1 when the header is absent; the Windows header is looked for
            // first, so it wins when both are present.
            int hdr = message.Headers.FindHeader("WindowsIdentity", "http://www.landetro.com");
            if (hdr >= 0) //Windows Identity
            {
                string username = message.Headers.GetHeader<string>(hdr); //Default is Name\\User. Therefore, if split length is 2, most likely domain valid

                Debug("Authenticate: Windows Authentication: [{0}] >>", username);
                string[] splitUser = username.Split('\\');

                if (splitUser.Length == 2)
                {
                    try
                    {
                        // Builds a name of the form "user1@DOMAIN"; the constructor throws if the
                        // account cannot be resolved, which sends control to the group-enumeration
                        // fallback.
                        WindowsIdentity wIdent = new WindowsIdentity(string.Format("{0}@{1}", splitUser[1], splitUser[0]));
                        WindowsPrincipal wPrincipal = new WindowsPrincipal(wIdent);

                        // When the user is not in the role, no exception occurs and no Principal
                        // property is set on this path.
                        if (wPrincipal.IsInRole(WindowsBuiltInRole.Administrator))
                        {
                            Debug("Authenticate: User found in built in roles Administrator");
                            message.Properties["Principal"] = AdminPrincipal;
                        }
                        wIdent.Dispose();
                    }
                    catch (Exception ex)
                    {
                        // Any exception from creating the identity or checking the role lands
                        // here.
                        Debug("Warning: Authenticate: User [{0}] not found in built in roles. Failed with [{1}]. Attempting LocalAdminCheck", splitUser[1], ex.ToString());

                        // Passing the split array makes the check domain-aware, so nested groups
                        // from the user's domain are searched as well.
                        if (IsLocalAdministrator(splitUser))
                        {
                            message.Properties["Principal"] = AdminPrincipal;
                            Debug("Authenticate: Principal Set to Admin Principal");
                        }
                        else
                        {
                            Debug("Warning: Authenticate: Could not verify user against local administrator group");
                            message.Properties["Principal"] = new GFIDSPrincipal(new GFIDSIdentity(username, new GFIDSError(LANDETRODirectoryError.DSUserFoundNotAdmin)), null);
                        }
                    }
                }
                else
                {
                    // The whole header value is used as a local account name, including names with
                    // more than one backslash.
                    if (IsLocalAdministrator(username))
                    {
                        Debug("Authenticate: NoDomain Principal Set to Admin Principal");
                        message.Properties["Principal"] = AdminPrincipal;
                    }
                    else
                    {
                        Debug("Warning: Authenticate: Could not verify NoDomain user against local administrator group");
                        message.Properties["Principal"] = new GFIDSPrincipal(new GFIDSIdentity(username, new GFIDSError(LANDETRODirectoryError.DSUserFoundNotAdmin)), null);
                    }
                }
            }
            else
            {
                hdr = message.Headers.FindHeader("FormsIdentity", "http://www.landetro.com");
                
                if (hdr >= 0) //Forms Identity
                {
                    GFIDSIdentity credentials = message.Headers.GetHeader<GFIDSIdentity>(hdr);

                    Debug("Authenticate: Forms Authentication: [{0}] >>", credentials.Name);

                    GFIDSPrincipal cPrincipal = null;
                    // The client-supplied IsAuthenticated flag selects revalidation of an earlier
                    // login instead of a full password check.
                    if (credentials.IsAuthenticated)
                    {
                        //Check if Identity is Valid or if it has expired or password has been changed....re-Authenticate if Ok
                        Debug("Authenticate: User already authenticated....validating identity", credentials.Name);
                        cPrincipal = ValidateAuthenticatedIdentity(credentials);
                    }
                    else
                    {
                        try
                        {
                            Debug("Authenticate: User not yet authenticated....performing authentication", credentials.Name);
                            // A null result is mapped below to a DSSaltUserNotFound error
                            // principal.
                            cPrincipal = authentication.Authenticate(credentials.Name, credentials.Password);
                            if (cPrincipal == null)
                            {
                                Debug("Warning: Authenticate: User could not be authenticated. SaltUser could not be found. Confirm correct username has been used.", credentials.Name);
                                cPrincipal = new GFIDSPrincipal(new GFIDSIdentity(credentials.Name, new GFIDSError(LANDETRODirectoryError.DSSaltUserNotFound)), null);
                            }
                        }

                        catch (FaultException<LANDETRODirectoryException> ex)
                        {
                            Debug("Warning: Authenticate: Authentication failed with [{0}]....checking if operation is forecly allowed", ex.ToString());
                            // Only FaultException<LANDETRODirectoryException> is caught here;
                            // other exceptions propagate out of Authenticate.
                            cPrincipal = IsOperationForciblyAllowed(message.Headers.Action, credentials, ex);
                        }
                    }
                    // cPrincipal can be null here, for example when the action is not one the
                    // fault handler lets through or when the revalidation cast fails.
                    message.Properties["Principal"] = cPrincipal;
                }
                else
                {
                    Debug("Using Guest Principal....no identity provided >>");
                    message.Properties["Principal"] = GuestPrincipal;
                   
                }
            }

           Debug("Authenticate: <<");
            return authPolicy;
        }

        /// <summary>
        /// Checks in order: expiry, then a password change after the identity was created (created
        /// at T, password set at T plus one hour gives DSPasswordChanged), then fresh
        /// authentication to pick up current permissions.
        /// </summary>
        private GFIDSPrincipal ValidateAuthenticatedIdentity(GFIDSIdentity credentials)
        {
            GFIDSPrincipal cPrincipal = null;
            // The password-date lookup runs before the expiry test, so it happens even for expired
            // identities.
            DateTime pwdLastSet = authentication.GetLastPwdSet(credentials.Guid);

            if (credentials.IsExpired) //Check if Identity has expired
            {
                Debug("ValidateAuthenticatedIdentity: Identity for [{0}] is expired", credentials.Name);
                cPrincipal = new GFIDSPrincipal(new GFIDSIdentity(credentials.Name, new GFIDSError(LANDETRODirectoryError.DSIdentityExpired)), null);
            }
            else if (pwdLastSet > credentials.CreatedDate) //Check if Password has changed since creation of Identity
            {
                Debug("ValidateAuthenticatedIdentity: Identity for [{0}] has had a password change", credentials.Name);
                cPrincipal = new GFIDSPrincipal(new GFIDSIdentity(credentials.Name, new GFIDSError(LANDETRODirectoryError.DSPasswordChanged)), null);
            }
            else //Re-Authenticate
            {
                Debug("ValidateAuthenticatedIdentity: Identity valid..retrieving latest permissions", credentials.Name);
                // The as-cast yields null if Authenticate returns some other IPrincipal type.
                cPrincipal = authentication.Authenticate(credentials) as GFIDSPrincipal; //Should be valid since already authenticated once
            }
            return cPrincipal;
        }

        /// <summary>
        /// Takes the text after the last '/' of the action, so "ns/IService/ResetPassword" gives
        /// "ResetPassword"; only Authenticate and ResetPassword can proceed despite a disabled
        /// account, an expired password or a required password change.
        /// </summary>
        private GFIDSPrincipal IsOperationForciblyAllowed(string actionHeader, GFIDSIdentity credentials, FaultException<LANDETRODirectoryException> ex)
        {
            GFIDSPrincipal cPrincipal = null;
            //Get action string to check
            string method = !string.IsNullOrEmpty(actionHeader) ? actionHeader.Substring(actionHeader.LastIndexOf('/') + 1) : string.Empty;

            if (!string.IsNullOrEmpty(method) && (method.Equals("Authenticate") ||
                                                    method.Equals("ResetPassword")))
            {
                //Check if error is disabled, expired or must-change password....if `so` allow authentication success to go through
                switch (ex.Detail.GetMessageEventLogID())
                {
                    case (int)LANDETRODirectoryError.UserIsDisabled:
                    case (int)LANDETRODirectoryError.ExpiredPassword:
                    case (int)LANDETRODirectoryError.UserPasswordMustBeChanged:
                        Debug("Authentication has been forcely allowed for method [{0}]", method);
                        // The principal wraps the client's own credentials with no error, so the
                        // authorization policy lets the call through.
                        cPrincipal = new GFIDSPrincipal(credentials, null);
                        break;

                    default:
                        Debug("Warning: Authentication has been disallowed with invalid data. Ensure Username and Password are correct");
                        // Any other directory error is reported to the caller as
                        // DSSaltUserNotFound.
                        cPrincipal = new GFIDSPrincipal(new GFIDSIdentity(credentials.Name, new GFIDSError(LANDETRODirectoryError.DSSaltUserNotFound)), null);
                        break;
                }
            }
            else
                Debug("Warning: Authentication has been disallowed since user is [{0}] with operation [{1}]",(LANDETRODirectoryError)ex.Detail.GetMessageEventLogID(), method);

            // For actions other than the two named above, cPrincipal is still null at this point.
            return cPrincipal;
        }

        #region Logging

        /// <summary>
        /// Messages go to the "AuthenticationManager" trace category.
        /// </summary>
        private void Debug(string msg)
        {
            Trace.WriteLine(msg, "AuthenticationManager");
        }

        /// <summary>
        /// Goes through string.Format, so any literal braces in msg must be escaped.
        /// </summary>
        private void Debug(string msg, params object[] obj)
        {
            Trace.WriteLine(string.Format(msg, obj), "AuthenticationManager");
        }
        #endregion Logging

        /// <summary>
        /// Translate returns the account in "DOMAIN\name" form and throws if the SID cannot be
        /// mapped.
        /// </summary>
        private string GetNameFromSID(SecurityIdentifier sid)
        {
            NTAccount account = (NTAccount)sid.Translate(typeof(NTAccount));
            return account.ToString();
        }

        private bool IsUserInGroup(string username, DirectoryEntry admGroup, string domain = null)
        {
            try
            {
                object members = admGroup.Invoke("members", null);
                foreach (object groupMember in (System.Collections.IEnumerable)members)
                {
                    using (DirectoryEntry member = new DirectoryEntry(groupMember))
                    {
                        if (!string.IsNullOrEmpty(domain))
                        {
                            if (member.SchemaClassName.Equals("Group"))
                            {
                                string template = member.Path.Replace("WinNT://", string.Empty);
                                int index = template.IndexOf('/');
                                template = template.Remove(index, template.Length - index);

                                Debug("IsUserInGroup: Checking nested group membership for [{0}]", member.Name);
                                if (string.Equals(template, domain, StringComparison.OrdinalIgnoreCase) && IsUserInGroup(username, member, domain))
                                    return true;
                            }
                        }

                        if (member != null && string.Equals(member.Name, username, StringComparison.OrdinalIgnoreCase))
                        {
                            Debug("IsUserInGroup: User [{0}] is administrator", member.Name);
                            return true;
                        }

                        Debug("IsUserInGroup: User [{0}] is not administrator in group", member.Name);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any enumeration failure is logged and reported as not a member.
                Debug("Error: LocalAdmin IsUserInGroup: Failed with [{0}]", ex.ToString());
            }
            return false;
        }

        private bool IsLocalAdministrator(string[] username)
        {
            // S-1-5-32-544 is the well-known Administrators SID; translating it yields the group
            // name in the machine's language, and index 1 of "BUILTIN\Administrators" is
            // "Administrators".
            string adminName = GetNameFromSID(new SecurityIdentifier("S-1-5-32-544"));
            Debug("IsLocalAdministrator: adminName => [{0}]", adminName);
            string[] splitGrp = adminName.Split('\\');
            Debug("IsLocalAdministrator: adminName split => [{0}]", splitGrp[1]);
            bool retVal = false;
            // Binds to the local machine through the WinNT provider so that Children.Find can look
            // up the group by its name.
            using (DirectoryEntry machine = new DirectoryEntry(@"WinNT://" + Environment.MachineName))
            {
                using (DirectoryEntry admGroup = machine.Children.Find(splitGrp[1], "group"))
                {
                    if (username.Length == 2) //domain account
                    {
                        Debug("IsLocalAdministrator: Attempting Domain Admin check for [{0}] - [{1}]", username[0], username[1]);
                        retVal = IsUserInGroup(username[1], admGroup, username[0]);
                    }
                    else
                    {
                        Debug("IsLocalAdministrator: Attempting Local Admin check for [{0}]", username[0]);
                        retVal = IsUserInGroup(username[0], admGroup);
                    }

                    // The early return skips the trace line below, so that line only appears for a
                    // negative result.
                    if (retVal)
                        return retVal;
                }
            }
            Debug("IsLocalAdministrator: is local admin ? => [{0}] <<", retVal);
            return retVal;
        }

        private bool IsLocalAdministrator(string username)
        {
            // A one-element array sends the check down the non-domain branch, where nested groups
            // are not searched.
            return IsLocalAdministrator(new string[] { username });
        }
    }
}
