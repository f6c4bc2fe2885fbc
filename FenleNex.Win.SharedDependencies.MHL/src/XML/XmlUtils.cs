using System;
using System.IO;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace FenleNex.Win.SharedDependencies.MHL.XML
{
    /// <summary>
    /// Reads, writes and validates the MHL xml files through the caller's stream delegate.
    /// </summary>
    public static class XmlUtils
    {
        /// <summary>
        /// Deserializes the stream and closes it; callers hand over a freshly opened stream.
        /// </summary>
        public static T Load<T>(this Stream stream)
        {
            using (stream)
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
            }
        }

        /// <summary>
        /// Writes the object to path, replacing any existing file.
        /// </summary>
        public static void Save<T>(T obj, string path, Func<string, FileMode, FileAccess, Stream> getStream, XmlSerializerNamespaces namespaces)
        {
            using (Stream stream = getStream.Invoke(path, FileMode.Create, FileAccess.Write))
            {
                new XmlSerializer(typeof(T)).Serialize(stream, obj, namespaces);
            }
        }

        public static void ValidateXmlFile(string path, Func<string, FileMode, FileAccess, Stream> getStream, string xsd)
        {
            ValidateXmlFile(path, getStream, new[] { xsd });
        }

        /// <summary>
        /// Validates the file against the given schemas; the first error is thrown as an XmlException.
        /// </summary>
        public static void ValidateXmlFile(string path, Func<string, FileMode, FileAccess, Stream> getStream, string[] xsds)
        {
            var settings = new XmlReaderSettings { ValidationType = ValidationType.Schema };
            foreach (var xsd in xsds)
            {
                using (Stream xsdStream = getStream.Invoke(xsd, FileMode.Open, FileAccess.Read))
                {
                    settings.Schemas.Add(XmlSchema.Read(xsdStream, null));
                }
            }
            settings.ValidationEventHandler += (sender, e) => throw new XmlException(e.Message, e.Exception, e.Exception?.LineNumber ?? 0, e.Exception?.LinePosition ?? 0);

            using (Stream stream = getStream.Invoke(path, FileMode.Open, FileAccess.Read))
            using (XmlReader reader = XmlReader.Create(stream, settings))
            {
                while (reader.Read()) { }
            }
        }
    }
}
