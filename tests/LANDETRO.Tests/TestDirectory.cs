using System;
using System.DirectoryServices;
using System.IO;
using LANDETRO.Common.Utilities;
using LANDETRO.Directory.Base;
using LANDETRO.Directory.Data;

namespace LANDETRO.Tests
{
    /// <summary>
    /// Points the directory stand-in at a fresh file for this test run and makes test users.
    /// </summary>
    public static class TestDirectory
    {
        public const string BaseDN = "CN=LANDETRODirectory,DC=landetro,DC=local";
        public const string LdapRoot = "LDAP://localhost:389/";
        public const string UsersPath = LdapRoot + "CN=LANDETROUsers," + BaseDN;
        public const string AdminsPath = LdapRoot + "CN=LANDETROAdministrators," + BaseDN;

        static TestDirectory()
        {
            Environment.SetEnvironmentVariable("LANDETRO_DIRECTORY_FILE", Path.Combine(Path.GetTempPath(), "landetro-tests-" + Guid.NewGuid().ToString("N"), "directory.xml"));
        }

        /// <summary>
        /// Call before the first directory call of a test.
        /// </summary>
        public static void Use()
        {
        }

        public static ADSettings Settings
        {
            get { return new ADSettings { Hostname = "localhost", ActivePortNumber = 389, BaseDN = BaseDN }; }
        }

        /// <summary>
        /// A name no test has used yet.
        /// </summary>
        public static string Unique(string prefix)
        {
            return prefix + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        /// <summary>
        /// A user whose directory password is the salted form of the given one, as the service sets it.
        /// </summary>
        public static string AddUser(string password, bool mustChange = false)
        {
            string name = Unique("u");
            bool existed;
            new ADHelper(LdapRoot + BaseDN).AddUser(name, name + "@landetro.local", Secure.SecurePassword(password, name), UsersPath, mustChange, out existed);
            return name;
        }

        public static DirectoryEntry User(string name)
        {
            return new DirectoryEntry(UsersPath.Replace("LDAP://localhost:389/", "LDAP://localhost:389/CN=" + name + ","));
        }
    }
}
