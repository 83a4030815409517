using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace LANDETRO.Directory.Data
{
    /// <summary>
    /// Where the directory is: the contents of ADSettings.xml.
    /// </summary>
    public class ADSettings
    {
        public string Hostname { get; set; }
        public string BaseDN { get; set; }
        public int ActivePortNumber { get; set; }
        public bool SSLEnabled { get; set; }

        /// <summary>
        /// "LDAP://host:port/", to which a DN or a &lt;GUID=...&gt; is appended.
        /// </summary>
        [XmlIgnore]
        public string BaseLdapPath
        {
            get { return string.Format("LDAP://{0}:{1}/", Hostname, ActivePortNumber); }
        }

        /// <summary>
        /// The LDAP path of the application partition.
        /// </summary>
        [XmlIgnore]
        public string ApplicationURL
        {
            get { return BaseLdapPath + BaseDN; }
        }

        [XmlIgnore]
        public string RootDSE
        {
            get { return BaseLdapPath + "RootDSE"; }
        }

        public static ADSettings Read(string path)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(ADSettings));
            using (XmlReader reader = XmlReader.Create(path, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
            {
                return (ADSettings)serializer.Deserialize(reader);
            }
        }
    }
}
