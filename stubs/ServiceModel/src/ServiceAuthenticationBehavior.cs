// Stand-in (see ServiceAuthenticationManager.cs): attaches a ServiceAuthenticationManager and the
// host's authorization policies to every operation of a service under Mono.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IdentityModel.Claims;
using System.IdentityModel.Policy;
using System.Reflection;
using System.Security.Principal;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Threading;

namespace System.ServiceModel
{
    /// <summary>
    /// The public ServiceAuthenticationBehavior is sealed, has only a parameterless constructor and
    /// carries no ExternalAuthorizationPolicies; that property belongs to
    /// ServiceAuthorizationBehavior. This stub takes both the manager and the policies in its
    /// constructor and also wraps every operation's invoker.
    /// </summary>
    public class ServiceAuthenticationBehavior : IServiceBehavior
    {
        const string PoliciesProperty = "Stubs.AuthorizationPolicies";

        public ServiceAuthenticationManager ServiceAuthenticationManager { get; set; }
        public ReadOnlyCollection<IAuthorizationPolicy> ExternalAuthorizationPolicies { get; set; }

        public ServiceAuthenticationBehavior(ServiceAuthenticationManager manager, IEnumerable<IAuthorizationPolicy> policies)
        {
            ServiceAuthenticationManager = manager;
            ExternalAuthorizationPolicies = new ReadOnlyCollection<IAuthorizationPolicy>(new List<IAuthorizationPolicy>(policies ?? new IAuthorizationPolicy[0]));
        }

        public void AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase, Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters)
        {
        }

        public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
        }

        public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
            foreach (ChannelDispatcherBase channelDispatcherBase in serviceHostBase.ChannelDispatchers)
            {
                ChannelDispatcher channelDispatcher = channelDispatcherBase as ChannelDispatcher;
                if (channelDispatcher == null)
                    continue;
                foreach (EndpointDispatcher endpoint in channelDispatcher.Endpoints)
                {
                    endpoint.DispatchRuntime.MessageInspectors.Add(new AuthenticatingInspector(this));
                    foreach (DispatchOperation operation in endpoint.DispatchRuntime.Operations)
                        operation.Invoker = new AuthorizingInvoker(this, operation.Invoker);
                }
            }
        }

        /// <summary>
        /// Runs the manager on the message; what it returns is kept with the message for the
        /// invoker. A fault raised here would never reach a NetTcp client, so it is kept too.
        /// </summary>
        class AuthenticatingInspector : IDispatchMessageInspector
        {
            readonly ServiceAuthenticationBehavior behavior;

            public AuthenticatingInspector(ServiceAuthenticationBehavior behavior)
            {
                this.behavior = behavior;
            }

            public object AfterReceiveRequest(ref Message request, IClientChannel channel, InstanceContext instanceContext)
            {
                object result;
                try
                {
                    ReadOnlyCollection<IAuthorizationPolicy> policies = behavior.ExternalAuthorizationPolicies;
                    if (behavior.ServiceAuthenticationManager != null)
                        policies = behavior.ServiceAuthenticationManager.Authenticate(policies, request.Headers.To, ref request) ?? behavior.ExternalAuthorizationPolicies;
                    result = policies;
                }
                catch (Exception ex)
                {
                    result = ex;
                }
                request.Properties[PoliciesProperty] = result;
                return null;
            }

            public void BeforeSendReply(ref Message reply, object correlationState)
            {
            }
        }

        /// <summary>
        /// Evaluates the policies on the operation's own thread and runs the operation under the
        /// principal they give; a failure reaches the client as the fault it is.
        /// </summary>
        class AuthorizingInvoker : IOperationInvoker
        {
            readonly ServiceAuthenticationBehavior behavior;
            readonly IOperationInvoker inner;

            public AuthorizingInvoker(ServiceAuthenticationBehavior behavior, IOperationInvoker inner)
            {
                this.behavior = behavior;
                this.inner = inner;
            }

            public bool IsSynchronous { get { return true; } }

            public object[] AllocateInputs()
            {
                return inner.AllocateInputs();
            }

            public object Invoke(object instance, object[] inputs, out object[] outputs)
            {
                try
                {
                    // The principal from the policies is always set here, and it is null when no
                    // policy stores one. WCF does this only when PrincipalPermissionMode is
                    // Custom.
                    Thread.CurrentPrincipal = Authorize();
                }
                catch (Exception ex)
                {
                    throw new TargetInvocationException(ex);
                }
                return inner.Invoke(instance, inputs, out outputs);
            }

            IPrincipal Authorize()
            {
                object state;
                OperationContext.Current.IncomingMessageProperties.TryGetValue(PoliciesProperty, out state);
                if (state is Exception)
                    throw (Exception)state;

                Context evaluationContext = new Context();
                foreach (IAuthorizationPolicy policy in (IEnumerable<IAuthorizationPolicy>)state ?? behavior.ExternalAuthorizationPolicies)
                {
                    object policyState = null;
                    // Each policy is evaluated once, in order, and the value Evaluate returns is
                    // ignored. WCF evaluates again the policies that return false while other
                    // policies still add claim sets.
                    policy.Evaluate(evaluationContext, ref policyState);
                }

                object principal;
                evaluationContext.Properties.TryGetValue("Principal", out principal);
                return principal as IPrincipal;
            }

            public IAsyncResult InvokeBegin(object instance, object[] inputs, AsyncCallback callback, object state)
            {
                // Asynchronous operations throw here, because IsSynchronous is always true and no
                // Begin/End path exists. WCF's own invokers run them.
                throw new NotSupportedException();
            }

            public object InvokeEnd(object instance, out object[] outputs, IAsyncResult result)
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// The evaluation context that the policies write to.
        /// </summary>
        class Context : EvaluationContext
        {
            readonly Dictionary<string, object> properties = new Dictionary<string, object>();
            readonly List<ClaimSet> claimSets = new List<ClaimSet>();
            DateTime expirationTime = DateTime.MaxValue;

            public override ReadOnlyCollection<ClaimSet> ClaimSets { get { return claimSets.AsReadOnly(); } }
            public override int Generation { get { return claimSets.Count; } }
            public override IDictionary<string, object> Properties { get { return properties; } }

            public override void AddClaimSet(IAuthorizationPolicy policy, ClaimSet claimSet)
            {
                claimSets.Add(claimSet);
            }

            public override void RecordExpirationTime(DateTime expirationTime)
            {
                if (expirationTime < this.expirationTime)
                    this.expirationTime = expirationTime;
            }
        }
    }
}
