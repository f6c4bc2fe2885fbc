/*
 * Root model of a legacy hashlist document. It holds hedge, creator and source details, a list of
 * hash entries, and the list version written as an attribute.
 */
using FenleNex.Win.SharedDependencies.MHL.Interfaces;

namespace FenleNex.Win.SharedDependencies.MHL.Legacy
{
    [System.Xml.Serialization.XmlRoot("hashlist")]
    public class MediaHashList: IMhlType
    {
        /// <summary>
        /// Every child object starts non-null and the version defaults to "1.1", so a new instance
        /// can be filled and serialized without further setup.
        /// </summary>
        public MediaHashList()
        {
            HedgeDetails = new HedgeInfo();
            ListVersion = "1.1";
            Creator = new CreatorInfo();
            SourceInfo = new SourceInfo();
            Hashes = new List<Hash>();
        }
        [System.Xml.Serialization.XmlElement("hedge")]
        public HedgeInfo HedgeDetails { get; set; }

        [System.Xml.Serialization.XmlElement("creatorinfo")]
        public CreatorInfo Creator { get; set; }

        [System.Xml.Serialization.XmlElement("sourceinfo")]
        public SourceInfo SourceInfo { get; set; }

        /// <summary>
        /// Each Hash is written as its own hash element directly under the root, with no wrapping
        /// list element.
        /// </summary>
        [System.Xml.Serialization.XmlElement("hash")]
        public List<Hash> Hashes { get; set; }
        [System.Xml.Serialization.XmlAttribute("version")]
        public string ListVersion { get; set; }
        /// <summary>
        /// Satisfies IMhlType by returning the version attribute value.
        /// </summary>
        public string MhlVersion => this.ListVersion;
    }
}
