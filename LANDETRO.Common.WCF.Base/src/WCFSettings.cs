/*
 * Host-side settings are persisted as XML: an application name, a port and a list of services.
 * Each service names its implementing library and type, its contract library and name, an address
 * and timeout options. Read and Write follow the same pattern as the client settings: loading uses
 * a reader that prohibits DTDs and wraps any failure as SettingsLoadFailed, and writing skips a
 * null object.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;
using LANDETRO.Common.Utilities;

namespace LANDETRO.Common.WCF.Base
{
    [Serializable]
    public class WCFSettings
    {
        public string AppName { get; set; }

        public int AppPort { get; set; }

        [XmlArray]
        public List<WCFService> WCFServices { get; set; }

        /// <summary>
        /// Only the list is initialized, so AppName stays null and AppPort stays zero unless the
        /// file sets them.
        /// </summary>
        public WCFSettings()
        {
            WCFServices = new List<WCFService>();
        }

        public static WCFSettings Read(string filePath)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(WCFSettings));

            WCFSettings setting;

            try
            {
                using (StreamReader reader = new StreamReader(filePath))
                using (XmlReader xmlReader = XmlReader.Create(reader, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
                {
                    setting = (WCFSettings)serializer.Deserialize(xmlReader);
                }
            }
            catch (Exception ex)
            {
                throw new WCFException(WCFError.SettingsLoadFailed, ex);
            }

            return setting;
        }

        public static void Write(WCFSettings settings, string filePath)
        {
            // Null input leaves any existing file untouched.
            if (settings != null)
            {
                XmlSerializer serializer = new XmlSerializer(typeof(WCFSettings));

                using (StreamWriter writer = new StreamWriter(filePath))
                {
                    serializer.Serialize(writer, settings);
                }
            }
        }
    }

    [Serializable]
    public class WCFService
    {
        /// <summary>
        /// Enabled, URI, IdleTimeoutInfinite and ReceiveTimeoutMinutes are attributes, while the
        /// library and type names are child elements. Each service is therefore one element with up
        /// to four attributes and four children.
        /// </summary>
        [XmlAttribute]
        public bool Enabled { get; set; }
        public string ServiceLibrary { get; set; }
        public string ServiceName { get; set; }
        public string ContractLibrary { get; set; }
        public string ContractName { get; set; }
        [XmlAttribute]
        public string URI { get; set; }
        [XmlAttribute]
        public bool IdleTimeoutInfinite { get; set; }
        [XmlAttribute]
        public int ReceiveTimeoutMinutes { get; set; }

        /// <summary>
        /// Leaves Enabled false and ReceiveTimeoutMinutes at zero. Because XmlSerializer uses this
        /// constructor, a service element without an Enabled attribute reads back as disabled.
        /// </summary>
        public WCFService()
        {
        }

        /// <summary>
        /// Marks the service enabled but leaves ReceiveTimeoutMinutes at zero, since no parameter
        /// sets it.
        /// </summary>
        public WCFService(string serviceLibrary, string serviceName, string contractLibrary, string contractName, string uri, Boolean idleTimeoutInfinite)
        {
            Enabled = true;
            ServiceLibrary = serviceLibrary;
            ServiceName = serviceName;
            ContractLibrary = contractLibrary;
            ContractName = contractName;
            URI = uri;
            IdleTimeoutInfinite = idleTimeoutInfinite;
        }
    }
}
