/*
 * Client settings are stored as an XML file and loaded and saved with XmlSerializer. They hold the
 * authentication method, two timeouts and a list of contract-name and endpoint-address pairs.
 * XmlSerializer builds the object through the constructor and then overwrites only the elements
 * present in the file. As a result, missing timeouts keep 5 and 15, and a file with no service
 * list gives an empty list rather than null.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;
using LANDETRO.Common.Utilities;

namespace LANDETRO.Common.WCF.Base
{
    /// <summary>
    /// Settings for a common WCF client
    /// </summary>
    [Serializable]
    public class WCFClientSettings
    {
        public AuthenticationMethod AuthenticationType { get; set; }
        public int OperationTimeoutMinutes { get; set; }//client proxy operation timeout in minutes, it's default value is 5 minutes 
        public int CheckIfServiceAliveSeconds { get; set; }//the interval to check of services are alive or not, default is 15 seconds
        [XmlArray] public List<WCFServiceEndPoint> WCFServices { get; set; }

        public WCFClientSettings()
        {
            OperationTimeoutMinutes = 5;
            CheckIfServiceAliveSeconds = 15;
            WCFServices = new List<WCFServiceEndPoint>();
        }
        public static WCFClientSettings Read(string filePath)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(WCFClientSettings));
            WCFClientSettings setting;

            try
            {
                // The reader prohibits DTDs and resolves no external resources, so a file
                // containing a DTD fails to load instead of being expanded.
                using (StreamReader reader = new StreamReader(filePath))
                using (XmlReader xmlReader = XmlReader.Create(reader, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
                {
                    setting = (WCFClientSettings)serializer.Deserialize(xmlReader);
                }
            }
            catch (Exception ex)
            {
                // Every failure, whether a missing file, malformed XML or a type mismatch,
                // surfaces as SettingsLoadFailed with the original exception kept as the inner
                // exception.
                throw new WCFException(WCFError.SettingsLoadFailed, ex);
            }

            return setting;
        }

        public static void Write(WCFClientSettings settings, string filePath)
        {
            // A null settings object is ignored and the file is left untouched. Otherwise the file
            // is created or overwritten.
            if (settings != null)
            {
                XmlSerializer serializer = new XmlSerializer(typeof(WCFClientSettings));

                using (StreamWriter writer = new StreamWriter(filePath))
                {
                    serializer.Serialize(writer, settings);
                }
            }
        }
    }

    [Serializable]
    public class WCFServiceEndPoint
    {
        /// <summary>
        /// Both values are XML attributes, so each endpoint is written as a single element carrying
        /// the contract name and the address.
        /// </summary>
        [XmlAttribute] public string ContractName { get; set; }
        [XmlAttribute] public string EndPoint { get; set; }

        /// <summary>
        /// Required by XmlSerializer to rebuild entries from the file.
        /// </summary>
        public WCFServiceEndPoint()
        {
        }

        public WCFServiceEndPoint(string contractName, string endPoint)
        {
            ContractName = contractName;
            EndPoint = endPoint;
        }
    }
}
