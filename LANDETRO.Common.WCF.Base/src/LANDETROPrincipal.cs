using System;
using System.Linq;
using System.Runtime.Serialization;
using System.Collections.Generic;
using System.Security.Principal;

namespace LANDETRO.Common.WCF.Base
{
    /// <summary>
    /// provides read-only access to the Identity object, a simple in-memory store for the user's stored roles, and a method for checking role membership.
    /// </summary>
    [Serializable]
    [DataContract]
    public class LANDETROPrincipal : IPrincipal
    {
        /// <summary>
        /// The internal member storing the indentity.
        /// </summary>
        [DataMember]
        private IIdentity identity = null;

        /// <summary>
        /// The internal member storing what roles the user is in.
        /// </summary>
        [DataMember]
        private List<string> roles = new List<string>();

        /// <summary>
        /// Create a default LANDETROPrincipal.
        /// </summary>
        public LANDETROPrincipal()
        {
        }

        /// <summary>
        /// Create a LANDETROPrincipal with a specified identity.
        /// </summary>
        /// <param name="identity">The identity to use.</param>
        public LANDETROPrincipal(IIdentity identity)
        {
            // A null identity is accepted and returned unchanged by Identity.
            this.identity = identity;
        }


        /// <summary>
        /// Create a LANDETROPrincipal with a specified identity and roles.
        /// </summary>
        /// <param name="identity">The principal to use.</param>
        /// <param name="roles">The roles the user is in.</param>
        public LANDETROPrincipal(IIdentity identity, List<string> roles)
            :
            this(identity)
        {
            // The list is kept by reference, so later changes made by the caller alter role
            // checks. A null list means no roles.
            this.roles = roles;
        }

        /// <summary>
        /// Provides read-only access to the associated Identity object.
        /// </summary>
        public IIdentity Identity
        {
            get { return identity; }
        }

        /// <summary>
        /// Checks to see if the user is in a specified role.
        /// </summary>
        /// <param name="role">The role name to check.</param>
        public bool IsInRole(string role)
        {
            // List.Contains uses default string equality, so role names match case-sensitively and
            // exactly.
            return (roles != null && roles.Contains(role));
        }
    }
}
