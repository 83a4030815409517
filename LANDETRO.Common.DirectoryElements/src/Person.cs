namespace LANDETRO.Common.DirectoryElements
{
    #region namespaces
    using System;
    using System.Collections.Generic;
    using System.Linq;
    #endregion 

    /// <summary>
    /// A class containing various properties about a User Object defined in a directory (ie. AD)
    /// </summary>
    [Serializable]
    public class Person : IEquatable<Person>
    {
        #region Public Fields
        /// <summary>
        /// Gets the object GUID.  This will be the unique identifier for the object and is a string for serializability
        /// </summary>
        /// <value>
        /// The object GUID.
        /// </value>
        public string ObjectGuid;

        /// <summary>
        /// Gets the list of proxy addresses for the user object
        /// </summary>
        /// <value>
        /// The proxy addresses.
        /// </value>
        public List<string> ProxyAddresses;

        /// <summary>
        /// Gets the display name for the user object
        /// </summary>
        /// <value>
        /// The display name.
        /// </value>
        public string DisplayName;

        /// <summary>
        /// Gets the login name for the user object
        /// </summary>
        /// <value>
        /// The name of the user.
        /// </value>
        public string UserName;

        /// <summary>
        /// Gets the mail.
        /// </summary>
        /// <value>
        /// The mail.
        /// </value>
        public string Mail;


        #endregion

        /// <summary>
        /// Gets a value indicating whether [is expired].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [is expired]; otherwise, <c>false</c>.
        /// </value>
        public bool IsExpired { get; set; }


        /// <summary>
        /// Gets a value indicating whether this instance is locked.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is locked; otherwise, <c>false</c>.
        /// </value>
        public bool IsLocked { get; set; }

        /// <summary>
        /// Gets a value indicating whether [password never expires].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [password never expires]; otherwise, <c>false</c>.
        /// </value>
        public bool PasswordNeverExpires{ get; set; }


        /// <summary>
        /// Gets a value indicating whether [password must be changed].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [password must be changed]; otherwise, <c>false</c>.
        /// </value>
        public bool PasswordMustBeChanged{ get; set; }


       
        /// <summary>
        /// Initializes a new instance of the <see cref="Person"/> class.
        /// </summary>
        public Person()
        {
            // Starts empty so Equals can read ProxyAddresses.Count on a freshly built Person
            // without a null check.
            ProxyAddresses = new List<string>();
        }

        #region IEquatable<Person> Members

        /// <summary>
        /// Indicates whether the current object is equal to another object of the same type.
        /// </summary>
        /// <param name="other">An object to compare with this object.</param>
        /// <returns>
        /// true if the current object is equal to the other parameter; otherwise, false.
        /// </returns>
        public bool Equals(Person other)
        {
            // With no == overload on Person this is a reference check, so the same instance is
            // always equal to itself.
            if (this == other)
                return true;

            // Runs after the reference check, so a null other reaches here only when this is not
            // null, and then is never equal.
            if (ReferenceEquals(other, null))
                return false;

            // Two records match when the GUID strings match ignoring case and the SMTP address
            // counts agree; the addresses themselves, names and flags are not compared. A null
            // GUID on both sides also counts as a match.
            if (String.Equals(this.ObjectGuid, other.ObjectGuid, StringComparison.InvariantCultureIgnoreCase) &&
                this.ProxyAddresses.Count == other.ProxyAddresses.Count) 
                return true;

            // Different GUIDs, or the same GUID with a different number of proxy addresses.
            return false;
        }

        #endregion
    }
}
