/*
 * Routes each incoming message to one of several authentication managers, chosen per request by an
 * integer "AuthMethod" header. The constructor reads a bit mask and walks the registered
 * AuthenticationMethods. It builds one manager for each entry whose bits are all set, keyed by
 * that entry's number. Authenticate then looks up the header value in that dictionary and hands
 * the whole call, including the ref message, to the matching manager.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IdentityModel.Policy;
using System.ServiceModel;
using System.ServiceModel.Channels;
using LANDETRO.Common.Utilities;
using LANDETRO.Common.WCF.Base;

namespace LANDETRO.Common.WCF.AuthenticationManagers
{
    public class MultipleAuthenticationManager : ServiceAuthenticationManager
    {
        private Dictionary<int, ServiceAuthenticationManager> listOfManagers = null;
        private readonly string cat = "MultipleAuthenticationManager";

        /// <summary>
        /// A mask with the OTP bit set throws before the manager is usable. Any other entry not
        /// handled by name is loaded by reflection, so its type needs a public constructor taking
        /// the application name.
        /// </summary>
        public MultipleAuthenticationManager(int methods, string appName)
        {
            listOfManagers = new Dictionary<int, ServiceAuthenticationManager>();

            foreach (var method in AuthenticationMethods.Values)
            {
                // All of an entry's bits must be present in the mask, so an entry whose key has
                // several bits is added only when every one of them is set.
                if ((methods & method.Key) == method.Key)
                {
                    switch (method.Key)
                    {
                        case (int)AuthenticationMethod.Forms:
                            listOfManagers.Add(method.Key, new FormsADAuthenticationManager(appName));
                            break;
                        case (int)AuthenticationMethod.LANDETROWindows:
                            listOfManagers.Add(method.Key, new WindowsAuthenticationManager(appName));
                            break;
                        case (int)AuthenticationMethod.OTP:
                            throw new NotSupportedException("OTP authentication is not supported");
                        default:
                            var asm = System.Reflection.Assembly.LoadFrom(method.Value.AuthenticationAssemblyPath);
                            var type = asm.GetType(method.Value.AuthenticationAssemblyName);
                            listOfManagers.Add(method.Key, (ServiceAuthenticationManager)Activator.CreateInstance(type, new object[] { appName }));
                            break;
                    }
                }
            }
        }

        public override ReadOnlyCollection<IAuthorizationPolicy> Authenticate(ReadOnlyCollection<IAuthorizationPolicy> authPolicy, Uri listenUri, ref System.ServiceModel.Channels.Message message)
        {
            int idx = message.Headers.FindHeader("AuthMethod", "http://www.vendor.example");
            if (idx >= 0) //MultipleHeader detected
            {
                int method = message.Headers.GetHeader<int>(idx);
                AuthenticationMethod mth = (AuthenticationMethod)method;
                Logger.Info("Using [{0}] as authentication method", cat, mth.ToString());
                ServiceAuthenticationManager manager;
                // The header value must equal a registered key exactly. A combined mask value or
                // an unregistered method finds no manager and, like a missing header, ends in a
                // null return.
                listOfManagers.TryGetValue(method, out manager);
                if (manager != null)
                {
                    return manager.Authenticate(authPolicy, listenUri, ref message);
                }
            }
            return null;
        }
    }
}
