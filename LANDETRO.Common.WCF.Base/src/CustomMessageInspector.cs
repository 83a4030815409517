/*
 * Abstract base that folds three roles into one object: a configuration extension element, a
 * client message inspector and an endpoint behavior. Subclasses implement every member. The
 * concrete ones return themselves as the behavior and register themselves as inspectors, so a
 * single instance is configured, applied to the endpoint and then used for each message.
 * AuthenticationMode decides whether a user identity is attached, and GetAuthenticationMethod
 * supplies the integer sent in the method header.
 */
using System.Net.Security;
using System.ServiceModel.Configuration;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Description;
using System.ServiceModel.Channels;
using System.ServiceModel;
using LANDETRO.Common.WCF.Base;


namespace LANDETRO.Common.WCF.Base
{
    /// <summary>
    /// Base class to build inspectors and behaviors
    /// </summary>
    public abstract class CustomMessageInspector : BehaviorExtensionElement, IClientMessageInspector, System.ServiceModel.Description.IEndpointBehavior
    {
        // To set authentication method required by client.
        public Authentication AuthenticationMode
        {
            get;
            set;
        }

        public abstract int GetAuthenticationMethod();

        // Interface related implementation
        public abstract void AfterReceiveReply(ref System.ServiceModel.Channels.Message reply, object correlationState);

        public abstract object BeforeSendRequest(ref System.ServiceModel.Channels.Message request, System.ServiceModel.IClientChannel channel);

        public abstract void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters);

        public abstract void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime);

        public abstract void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher);

        public abstract void Validate(ServiceEndpoint endpoint);
    }
}
