/*
 * Hosts a service type on a single net.tcp endpoint and shuts such hosts down. Publishing builds a
 * binding without transport security and with maximal limits, attaches a
 * ServiceAuthenticationBehavior that carries the given manager and policies, and opens the host.
 * Any failure is traced, the half-built host is aborted and null is returned. Stopping tries a
 * graceful Close and falls back to Abort.
 */
using System;
using System.IdentityModel.Policy;
using System.ServiceModel;

namespace LANDETRO.Directory.Base
{
    /// <summary>
    /// Publishes the directory service's plug-ins over WCF.
    /// </summary>
    public static class WCFPublisher
    {
        const string Category = "WCFPublisher";

        /// <summary>
        /// Hosts the service on net.tcp://localhost:PORT/NAME, every message authenticated by the
        /// manager and authorized by the policies. Null when it cannot be published.
        /// </summary>
        public static ServiceHost PublishAssemblyOverWCF(Type serviceType, Type contractType, IAuthorizationPolicy[] policies,
            ServiceAuthenticationManager authenticationManager, string name, int tcpPort, bool infiniteTimeout, bool mixedMode)
        {
            ServiceHost host = null;
            try
            {
                Uri address = new Uri(string.Format("net.tcp://localhost:{0}/{1}", tcpPort, name));
                Diagnostic.Debug("PublishAssemblyOverWCF: [{0}] on [{1}], mixed mode [{2}] >>", Category, contractType.Name, address, mixedMode);

                // Transport security is off; callers are identified by the authentication manager
                // and policies attached below.
                NetTcpBinding binding = new NetTcpBinding(SecurityMode.None);
                // Messages, strings and arrays may grow to int.MaxValue, so long entry lists are
                // not rejected at the default quotas.
                binding.MaxReceivedMessageSize = int.MaxValue;
                binding.ReaderQuotas.MaxStringContentLength = int.MaxValue;
                binding.ReaderQuotas.MaxArrayLength = int.MaxValue;
                // Idle sessions are then never dropped by the receive timeout.
                if (infiniteTimeout)
                    binding.ReceiveTimeout = TimeSpan.MaxValue;

                host = new ServiceHost(serviceType, address);
                // The empty relative address puts the endpoint at the base address itself.
                host.AddServiceEndpoint(contractType, binding, string.Empty);
                host.Description.Behaviors.Add(new ServiceAuthenticationBehavior(authenticationManager, policies));
                host.Open();

                Diagnostic.Debug("PublishAssemblyOverWCF: published <<", Category);
                return host;
            }
            catch (Exception ex)
            {
                Diagnostic.DebugError("PublishAssemblyOverWCF: Failed with {0}", Category, ex.ToString());
                // A host that was constructed but failed to open is aborted; null tells the
                // caller, as Management.Init checks, that nothing is listening.
                if (host != null)
                    host.Abort();
                return null;
            }
        }

        public static void StopServiceHost(ServiceHost host)
        {
            if (host == null)
                return;
            try
            {
                host.Close();
            }
            catch (Exception ex)
            {
                Diagnostic.DebugWarning("StopServiceHost: Failed with {0}", Category, ex.ToString());
                // A Close that throws, for example on a faulted host, falls back to Abort so the
                // host is still torn down.
                host.Abort();
            }
        }
    }
}
