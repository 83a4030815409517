/*
 * Keeps a process-wide table that maps integer keys to details of authentication methods. The
 * table is seeded from the AuthenticationMethod enum and can be extended through Add. Each key is
 * the enum member cast to int, which is the same number the client inspectors send as their method
 * header. Entries seeded from the enum carry only a name, while entries added later can also carry
 * an assembly path and name.
 */
using System;
using System.Collections.Generic;

namespace LANDETRO.Common.WCF.Base
{
    /// <summary>
    /// Details of a known authentication method.
    /// </summary>
    public class AuthenticationDetails
    {
        public string Name
        {
            get;
            set;
        }

        public string AuthenticationAssemblyName
        {
            get;
            set;
        }

        public string AuthenticationAssemblyPath
        {
            get;
            set;
        }

        public AuthenticationDetails(string name)
        {
            Name = name;
        }

        public AuthenticationDetails(string name, string authenticationAssemblyPath, string authenticationAssemblyName)
            :
            this(name)
        {
            AuthenticationAssemblyName = authenticationAssemblyName;
            AuthenticationAssemblyPath = authenticationAssemblyPath;
        }
    }

    /// <summary>
    /// Known Authentication methods.
    /// </summary>
    public static class AuthenticationMethods
    {
        static private Dictionary<int, AuthenticationDetails> values;
        static public Dictionary<int, AuthenticationDetails> Values
        {
            get
            {
                return values;
            }
        }

        /// <summary>
        /// Runs once before the class is first used. Each enum member becomes an entry named after
        /// the member and keyed by its numeric value, so a member X with value 3 yields key 3 and
        /// Name "X".
        /// </summary>
        static AuthenticationMethods()
        {
            values = new Dictionary<int, AuthenticationDetails>();

            foreach (AuthenticationMethod item in Enum.GetValues(typeof(AuthenticationMethod)))
            {
                values.Add((int)item,new AuthenticationDetails(item.ToString()));
            }
        }

        /// <summary>
        /// The first registration wins. If the key already exists, including a key seeded from the
        /// enum, the call returns without replacing the entry and without raising an error.
        /// </summary>
        static public void Add(int key,AuthenticationDetails authDetails)
        {
            AuthenticationDetails existingValue;

            if (!values.TryGetValue(key, out existingValue))
            {
                values.Add(key, authDetails);
            }
        }
    }
}
