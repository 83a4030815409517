/*
 * Mirrors the authentication table for authorization methods. A static dictionary keyed by the int
 * value of each AuthorizationMethod member is filled once with name-only AuthorizationDetails. Add
 * can later register further keys with an assembly path and name. Callers look entries up through
 * Values by the same integer.
 */
using System;
using System.Collections.Generic;

namespace LANDETRO.Common.WCF.Base
{
    /// <summary>
    /// Details of a known authorization method.
    /// </summary>
    public class AuthorizationDetails
    {
        public string Name
        {
            get;
            set;
        }

        public string AuthorizationAssemblyName
        {
            get;
            set;
        }

        public string AuthorizationAssemblyPath
        {
            get;
            set;
        }

        /// <summary>
        /// Leaves both assembly properties null. The seeded, enum-based entries are built this way.
        /// </summary>
        public AuthorizationDetails(string name)
        {
            Name = name;
        }

        public AuthorizationDetails(string name, string authorizationAssemblyPath, string authorizationAssemblyName)
            :
            this(name)
        {
            AuthorizationAssemblyName = authorizationAssemblyName;
            AuthorizationAssemblyPath = authorizationAssemblyPath;
        }
    }

    /// <summary>
    /// Known Authorization methods.
    /// </summary>
    public static class AuthorizationMethods
    {
        static private Dictionary<int, AuthorizationDetails> values;
        static public Dictionary<int, AuthorizationDetails> Values
        {
            get
            {
                return values;
            }
        }

        static AuthorizationMethods()
        {
            values = new Dictionary<int, AuthorizationDetails>();

            // Every enum member is added under (int)member with its enum name, so the table holds
            // one entry per member before any Add call.
            foreach (AuthorizationMethod item in Enum.GetValues(typeof(AuthorizationMethod)))
            {
                values.Add((int)item, new AuthorizationDetails(item.ToString()));
            }
        }

        /// <summary>
        /// Add never overwrites: a key that is already present keeps its earlier details and the
        /// new object is dropped silently.
        /// </summary>
        static public void Add(int key, AuthorizationDetails authDetails)
        {
            AuthorizationDetails existingValue;

            if (!values.TryGetValue(key, out existingValue))
            {
                values.Add(key, authDetails);
            }
        }
    }

}
