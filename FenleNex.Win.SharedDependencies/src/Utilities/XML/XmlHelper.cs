using System.Xml.Serialization;

namespace FenleNex.Win.SharedDependencies.Utilities.XML
{
    public static class XmlHelper
    {
        /// <summary>
        /// Serializes the object as XML into the file at path, created or overwritten through the
        /// given stream factory.
        /// </summary>
        public static void Save<T>(this T model, string path, Func<string, FileMode, FileAccess, Stream> getStream)
        {
            var serializer = new XmlSerializer(typeof(T));
            using (var stream = getStream(path, FileMode.Create, FileAccess.Write))
            {
                serializer.Serialize(stream, model);
            }
        }
    }
}
