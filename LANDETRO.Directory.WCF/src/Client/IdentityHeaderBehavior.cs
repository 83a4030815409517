/*
 * Attaches itself to a client endpoint as a message inspector and stamps each outgoing message
 * with a caller identity header. In Windows mode that header holds the process account's name.
 * Otherwise it holds the thread principal's GFIDSIdentity. Only BeforeSendRequest and
 * ApplyClientBehavior do any work.
 */
using System.Security.Principal;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Threading;
using LANDETRO.Directory.Data;

namespace LANDETRO.Directory.WCF.Client
{
    /// <summary>
    /// Adds to every call the identity header that the directory service's authentication manager
    /// reads: the signed-in user's GFIDSIdentity as "FormsIdentity", or the Windows account's name
    /// as "WindowsIdentity".
    /// </summary>
    public class IdentityHeaderBehavior : IEndpointBehavior, IClientMessageInspector
    {
        const string HeaderNamespace = "http://www.landetro.com";

        readonly AuthenticationType authenticationType;

        public IdentityHeaderBehavior(AuthenticationType authenticationType)
        {
            this.authenticationType = authenticationType;
        }

        /// <summary>
        /// Runs for each outgoing call; in User mode with no GFIDSIdentity on the thread, the
        /// message goes out with no identity header.
        /// </summary>
        public object BeforeSendRequest(ref Message request, IClientChannel channel)
        {
            if (authenticationType == AuthenticationType.Windows)
            {
                // The Windows account running this process, not the signed-in web user.
                request.Headers.Add(MessageHeader.CreateHeader("WindowsIdentity", HeaderNamespace, WindowsIdentity.GetCurrent().Name));
            }
            else
            {
                GFIDSIdentity identity = Thread.CurrentPrincipal == null ? null : Thread.CurrentPrincipal.Identity as GFIDSIdentity;
                if (identity != null)
                    request.Headers.Add(MessageHeader.CreateHeader("FormsIdentity", HeaderNamespace, identity));
            }
            return null;
        }

        public void AfterReceiveReply(ref Message reply, object correlationState)
        {
        }

        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
        {
            // Registering here makes BeforeSendRequest run for every call on channels created from
            // the factory.
            clientRuntime.MessageInspectors.Add(this);
        }

        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
        }

        public void Validate(ServiceEndpoint endpoint)
        {
        }
    }
}
