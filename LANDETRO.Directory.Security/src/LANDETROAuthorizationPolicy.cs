/*
 * Passes the principal chosen by the authentication manager into WCF authorization and rejects the
 * call when that principal carries an error.
 */
using System;
using System.IdentityModel.Claims;
using System.IdentityModel.Policy;
using System.Security.Principal;
using System.ServiceModel;
using LANDETRO.Directory.Data;

namespace LANDETRO.Directory.Security
{
    public class LANDETROAuthorizationPolicy : IAuthorizationPolicy
    {
        /// <summary>
        /// One id is generated per policy instance and exposed through Id.
        /// </summary>
        Guid id = Guid.NewGuid();

        public bool Evaluate(EvaluationContext evaluationContext, ref object state)
        {
            //Get identities that have been populated in message properties in DirectoryService
            IPrincipal user = OperationContext.Current.IncomingMessageProperties["Principal"] as IPrincipal;
            // Admin and guest principals are GenericPrincipal, so they skip the error check.
            GFIDSPrincipal dsUser = user as GFIDSPrincipal;
            if (dsUser != null)
            {
                GFIDSIdentity identity = user.Identity as GFIDSIdentity;
                if (identity.Error != null)
                {
                    // The fault carries the directory error, with the error's enum name as its
                    // reason text.
                    throw new FaultException<GFIDSError>(new GFIDSError(identity.Error.DirectoryError), identity.Error.DirectoryError.ToString());
                }
            }
            // The principal is stored even when it is null.
            evaluationContext.Properties["Principal"] = user;
            return true;
        }

        IIdentity GetClientIdentity(EvaluationContext evaluationContext)
        {
            return null;
        }

        public ClaimSet Issuer
        {
            get { return ClaimSet.System; }
        }

        public string Id
        {
            get { return this.id.ToString(); }
        }        
    }
}
