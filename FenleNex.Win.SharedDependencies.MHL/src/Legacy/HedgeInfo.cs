/*
 * Serialized as the hedge element of a legacy MediaHashList, holding a root path element and an
 * info text element.
 */
namespace FenleNex.Win.SharedDependencies.MHL.Legacy
{
    public class HedgeInfo
    {
        [System.Xml.Serialization.XmlElement("rootpath")]
        public string RootPath { get; set; }
        [System.Xml.Serialization.XmlElement("info")]
        public string Information { get; set; }
      
    }
}
