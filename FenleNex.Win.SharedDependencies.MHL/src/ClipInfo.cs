/*
 * Holds a list of name/value clip fields. XmlSerializer writes the list as repeated clipinfofield
 * elements, with each field's name as an attribute and its value as the element text.
 */
namespace FenleNex.Win.SharedDependencies.MHL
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
