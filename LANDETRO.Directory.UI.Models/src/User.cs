/*
 * User entry data: names, contact details, title, password and password-policy flags, lock state
 * and extra email addresses, plus Suspended and MyUser flags. The Username setter may set
 * Suspended and MyUser from a comparison with the current thread principal's name, and always
 * stores the value.
 */
using System;
using System.Collections.Generic;

namespace LANDETRO.Directory.UI.Models
{
    public class User : LANDETROEntry
    {
        private string _uname;

        public string Username
        {
            set
            {
                if (System.Threading.Thread.CurrentPrincipal.Identity.Name.Equals(value) && value.Equals("", System.StringComparison.InvariantCultureIgnoreCase))
                {
                    Suspended = true;
                    MyUser = true;
                }
                _uname = value;
            }
            get
            {
                return _uname;
            }
        }

        public bool IsLocked;
        public string FirstName;
        public string LastName;
        public string Company;
        public string Address;
        public string Department;
        public string Fax;
        public string Office;
        public string Password;
        public string Phone;
        public string Mobile;
        public List<string> ProxyAddresses;
        public string Title;

        public bool PasswordMustBeChanged;
        /// <summary>
        /// Starts true, so a new User reports a non-expiring password until set otherwise.
        /// </summary>
        public bool PasswordNeverExpires = true;
        public bool MyUser;
        public bool Suspended;
    }
}
