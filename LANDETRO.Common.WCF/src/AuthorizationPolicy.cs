/*
 * Turns the outcome of authentication into an authorization decision by reading the principal that
 * an authentication manager stored on the incoming message under "Principal". It throws a typed
 * fault when that principal is not authenticated and otherwise copies it into the evaluation
 * context. Equality is by runtime type only, so any two instances count as the same policy, which
 * lets callers keep one per list.
 */
using System;
using System.Linq;
using System.IdentityModel.Policy;
using LANDETRO.Common.WCF.Base;
using System.ServiceModel;
using System.Security.Principal;
using System.IdentityModel.Claims;

namespace LANDETRO.Common.WCF
{
    /// <summary>
    /// This Authorization Policy exists in order to *Enforce* the Authentication
    /// It doesnt do much and can be used for further Authorization checks.
    /// i.e. If we wanted to check if the User has the right to use a particular method
    /// </summary>
    public class AuthorizationPolicy : IAuthorizationPolicy, IEquatable<IAuthorizationPolicy>
    {
        public bool Evaluate(EvaluationContext evaluationContext, ref object state)
        {
            //Retrieve the authenticated identity info from the OperationContext
            var principal = OperationContext.Current.IncomingMessageProperties["Principal"] as IPrincipal;

            var identity = principal.Identity as BaseIdentity;
            if (!principal.Identity.IsAuthenticated)
            {
                // With no BaseIdentity error to report, the fault is IdentityExpired for an
                // expired identity and Unknown otherwise. Any identity that is not a BaseIdentity
                // also lands here, as Unknown.
                if (identity == null || identity.Error == null)
                {
                    var expired = identity != null && identity.IsExpired;
                    throw new FaultException<LANDETROCommonWCFException>(new LANDETROCommonWCFException(expired ? ErrorType.IdentityExpired : ErrorType.Unknown), expired ? ErrorType.IdentityExpired.ToString() : "Unhandled exception");
                }
                throw new FaultException<LANDETROCommonWCFException>(new LANDETROCommonWCFException(ParseEnumValue(identity.Error.FailureReason)), identity.Error.FailureReason);
            }
            else
            {
                evaluationContext.Properties["Principal"] = principal;
            }
            return true;
        }

        /// <summary>
        /// Maps failure reason text to ErrorType with a case-sensitive Enum.Parse. Null, empty or
        /// unmatched text makes the parse throw, which is swallowed so the result stays Unknown.
        /// </summary>
        private ErrorType ParseEnumValue(string s)
        {
            ErrorType result = ErrorType.Unknown;
            try
            {
                result = (ErrorType)Enum.Parse(typeof(ErrorType), s);
            }
            catch
            {
            }
            return result;
        }

        public System.IdentityModel.Claims.ClaimSet Issuer
        {
            get { return ClaimSet.System; }
        }

        private Guid id = Guid.NewGuid();
        public string Id
        {
            get { return id.ToString(); }
        }

        public override bool Equals(object obj)
        {
            IAuthorizationPolicy second = obj as IAuthorizationPolicy;
            if (second == null)
            {
                return false;
            }
            return this.Equals(second);
        }

        public bool Equals(IAuthorizationPolicy other)
        {
            return this.GetType() == other.GetType();
        }
    }
}
