/*
 * Reads and writes objects of type T as XML files with XmlSerializer. Loading a missing file gives
 * the type's default value. Saving reports a failure to create or write the file as false instead
 * of throwing.
 */
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;

namespace LANDETRO.Common.Utilities
{
    public static class Serializer
    {
        /// <summary>
        /// Load from file the content stream and return it as an object of type T
        /// </summary>
        /// <param name="path">Filename</param>
        /// <returns></returns>
        public static T LoadFile<T>(string path)
        {
            T objectFromFile = default(T);

            // A missing file is not an error: default(T) is returned, which is null for reference
            // types.
            if (File.Exists(path))
            {
                XmlSerializer serializer = new XmlSerializer(typeof(T));
                XmlReader reader = null;

                try
                {
                    reader = XmlReader.Create(path);
                    objectFromFile = (T)serializer.Deserialize(reader);
                }
                finally
                {
                    // The reader is closed even when deserialization throws, and that exception
                    // still reaches the caller.
                    if (reader != null)
                        reader.Close();
                }
            }

            return objectFromFile;
        }

        /// <summary>
        /// Save an object as XML
        /// </summary>
        /// <param name="path">the path of file</param>
        /// <param name="objectToSave">The object to save</param>
        public static bool SaveFile<T>(string path, T objectToSave)
        {
            bool fileSaved = false;
            XmlSerializer serializer = new XmlSerializer(typeof(T));
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = true;
            XmlWriter writer = null;
            try
            {
                // XmlWriter.Create creates the file, or overwrites an existing one, and writes
                // indented output.
                writer = XmlWriter.Create(path, settings);
                serializer.Serialize(writer, objectToSave);
                writer.Close();
                fileSaved = true;
            }
            catch
            {
                // Any exception from creating or writing the file is swallowed and reported only
                // through the false return value.
                fileSaved = false;
            }
            finally
            {
                if (writer != null)
                {
                    writer.Close();
                }
            }
            return fileSaved;
        }
    }
}
