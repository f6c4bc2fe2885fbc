/*
 * Name/value clip fields for the legacy model. The legacy Hash holds one of these as its clipinfo
 * element, written as repeated clipinfofield elements.
 */
namespace FenleNex.Win.SharedDependencies.MHL.Legacy
{
    public class ClipInfo
    {
        [System.Xml.Serialization.XmlElement("clipinfofield")]
        public List<ClipInfoField> Fields { get; set; }

        public ClipInfo()
        {
            Fields = new List<ClipInfoField>();
        }
    }

    public class ClipInfoField
    {
        [System.Xml.Serialization.XmlAttribute("name")]
        public string Name { get; set; }

        [System.Xml.Serialization.XmlText()]
        public string Value { get; set; }

        public ClipInfoField(string name, string value)
        {
            this.Name = name;
            this.Value = value;
        }
        /// <summary>
        /// XmlSerializer needs a public parameterless constructor to create fields while reading.
        /// </summary>
        public ClipInfoField() { }
    }
}
