// Stand-in for .NET's System.ServiceModel.ServiceAuthenticationManager and the dispatcher work
// that calls it, which Mono's WCF does not have. Mono also ignores ExternalAuthorizationPolicies and
// PrincipalPermissionMode.Custom, so ServiceAuthenticationBehavior does both jobs per message:
// the manager authenticates the incoming message, the authorization policies are evaluated, and
// the operation runs under the principal they leave in the evaluation context.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IdentityModel.Policy;
using System.ServiceModel.Channels;

namespace System.ServiceModel
{
    /// <summary>
    /// Authenticates each incoming message; the policies it returns are then evaluated.
    /// </summary>
    public class ServiceAuthenticationManager
    {
        public virtual ReadOnlyCollection<IAuthorizationPolicy> Authenticate(ReadOnlyCollection<IAuthorizationPolicy> authPolicy, Uri listenUri, ref Message message)
        {
            return authPolicy;
        }
    }
}
