using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Security.Principal;
using LANDETRO.Directory.API;

namespace LANDETRO.Directory.Data
{
    /// <summary>
    /// The identity of a directory user. It travels as the "FormsIdentity" header and inside the
    /// principal that the security service returns; it expires 30 minutes after it was made.
    /// </summary>
    [DataContract(Namespace = "http://www.landetro.com")]
    public class GFIDSIdentity : IIdentity
    {
        static readonly TimeSpan TimeToLive = TimeSpan.FromMinutes(30);

        [DataMember] string name;
        [DataMember] string password;
        [DataMember] string displayName;
        [DataMember] string guid;
        [DataMember] string email;
        [DataMember] bool isAuthenticated;
        [DataMember] DateTime createdDate;
        [DataMember] GFIDSError error;

        /// <summary>
        /// Not yet authenticated: the credentials to check.
        /// </summary>
        public GFIDSIdentity(string name, string password)
        {
            this.name = name;
            this.password = password;
            createdDate = DateTime.Now;
        }

        /// <summary>
        /// Refused, with the reason.
        /// </summary>
        public GFIDSIdentity(string name, GFIDSError error)
        {
            this.name = name;
            this.error = error;
            createdDate = DateTime.Now;
        }

        /// <summary>
        /// Authenticated by the given service.
        /// </summary>
        public GFIDSIdentity(string username, string password, string displayName, string objectGuid, string email, ISecurity service)
            : this(username, password)
        {
            this.displayName = displayName;
            this.guid = objectGuid;
            this.email = email;
            isAuthenticated = true;
        }

        public string Name { get { return name; } }
        public string Password { get { return password; } }
        public string DisplayName { get { return displayName; } }
        public string Guid { get { return guid; } }
        public string Email { get { return email; } }
        public DateTime CreatedDate { get { return createdDate; } }
        public GFIDSError Error { get { return error; } }

        public bool IsExpired
        {
            get { return DateTime.Now > createdDate.Add(TimeToLive); }
        }

        /// <summary>
        /// Whether the service authenticated it; whether that has since expired is IsExpired.
        /// </summary>
        public bool IsAuthenticated
        {
            get { return isAuthenticated; }
        }

        public string AuthenticationType
        {
            get { return isAuthenticated ? "GFIDS" : string.Empty; }
        }
    }

    /// <summary>
    /// A directory user with the roles the service gave it.
    /// </summary>
    [DataContract(Namespace = "http://www.landetro.com")]
    public class GFIDSPrincipal : IPrincipal
    {
        [DataMember] GFIDSIdentity identity;
        [DataMember] List<string> roles;

        public GFIDSPrincipal(GFIDSIdentity identity)
        {
            this.identity = identity;
        }

        public GFIDSPrincipal(GFIDSIdentity identity, List<string> roles)
            : this(identity)
        {
            this.roles = roles;
        }

        public IIdentity Identity { get { return identity; } }

        public bool IsInRole(string role)
        {
            return roles != null && roles.Contains(role);
        }
    }
}
