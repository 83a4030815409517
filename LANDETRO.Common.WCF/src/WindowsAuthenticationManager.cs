/*
 * Authenticates a request from Windows identity headers and stores the resulting principal in the
 * message's "Principal" property for AuthorizationPolicy to check. A "WindowsIdentity" header
 * carries only a user name. A "LANDETROWindowsIdentity" header carries a serialized identity,
 * which is passed on when already expired and otherwise authenticated again by name. Without
 * either header, the process's own principal is used, and the authorization policies passed in are
 * always returned unchanged.
 */
using System;
using System.ServiceModel.Channels;
using System.IdentityModel.Policy;
using System.Collections.ObjectModel;
using LANDETRO.Common.Utilities;
using System.Security.Principal;
using LANDETRO.Common.WCF.Base;
using LANDETRO.Common.Authentication;
using System.ServiceModel;

namespace LANDETRO.Common.WCF
{
    public class WindowsAuthenticationManager : ServiceAuthenticationManager
    {
        private ADFormsAuthentication adAuthentication;
        public GenericPrincipal SystemPrincipal { get; set; }
        private string Category = "WindowsAuthenticationManager";

        /// <summary>
        /// The ADFormsAuthentication helper and the fallback principal are built once per manager
        /// and shared by every request. The fallback wraps the identity the service process runs
        /// under, with the roles appName and "Guest".
        /// </summary>
        public WindowsAuthenticationManager(string appName)
        {
            adAuthentication = new ADFormsAuthentication();
            var wIdentity = WindowsIdentity.GetCurrent();
            SystemPrincipal = new GenericPrincipal(wIdentity, new string[] { appName, "Guest" });
        }

        public override ReadOnlyCollection<IAuthorizationPolicy> Authenticate(ReadOnlyCollection<IAuthorizationPolicy> authPolicy, Uri listenUri, ref System.ServiceModel.Channels.Message message)
        {
            var idx = message.Headers.FindHeader("WindowsIdentity", "http://www.vendor.example");
            if (idx >= 0)
            {
                var wName = message.Headers.GetHeader<string>(idx);
                Logger.Info("Use Windows Authentication: {0}", Category, wName);
                BaseIdentity wIdentity;
                try
                {
                    // The identity constructor performs the check with the shared helper. If it
                    // throws, the name is kept with an Unknown error, so AuthorizationPolicy
                    // reports a fault instead of the call failing here.
                    wIdentity = new LANDETROWindowsIdentity(wName, this.adAuthentication);
                }
                catch (Exception)
                {
                    wIdentity = new LANDETROWindowsIdentity(wName, new Error(ErrorType.Unknown));
                }
                var landetroPrincipal = new LANDETROPrincipal((IIdentity)wIdentity);
                message.Properties["Principal"] = landetroPrincipal;
            }
            else
            {
                idx = message.Headers.FindHeader("LANDETROWindowsIdentity", "http://www.vendor.example");
                if (idx >= 0)
                {
                    var wIdentity = message.Headers.GetHeader<LANDETROWindowsIdentity>(idx);
                    IPrincipal landetroPrincipal;
                    try
                    {
                        // An identity that arrives unauthenticated and expired is kept as sent, so
                        // AuthorizationPolicy raises IdentityExpired. Any other identity,
                        // including one already marked authenticated by the client, is checked
                        // again through the helper using its name alone.
                        if (!wIdentity.IsAuthenticated && wIdentity.IsExpired)
                            landetroPrincipal = new LANDETROPrincipal(wIdentity);
                        else
                        {
                            Logger.Warn("Unauthenticated LANDETROWindowsIdentity found. Performing Windows Authentication", Category);
                            BaseIdentity landetroWinIdentity;
                            landetroWinIdentity = new LANDETROWindowsIdentity(wIdentity.Name, this.adAuthentication);
                            landetroPrincipal = new LANDETROPrincipal((IIdentity)landetroWinIdentity);
                        }
                    }
                    catch (Exception)
                    {
                        Logger.Warn("Unauthenticated LANDETROWindowsIdentity found. Performing Windows Authentication", Category);
                        BaseIdentity landetroWinIdentity;
                        landetroWinIdentity = new LANDETROWindowsIdentity(wIdentity.Name, new Error(ErrorType.Unknown));
                        landetroPrincipal = new LANDETROPrincipal((IIdentity)landetroWinIdentity);
                    }
                    message.Properties["Principal"] = landetroPrincipal;
                }
                else
                {
                    Logger.Info("Use System Principal", Category);
                    message.Properties["Principal"] = this.SystemPrincipal;
                }
            }
            return authPolicy;
        }
    }
}
