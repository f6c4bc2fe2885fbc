/*
 * Source description for the legacy model, with a preset attribute and repeated sourceinfofield
 * elements. Each field is a name attribute plus a text value, and the legacy MediaHashList holds
 * one as its sourceinfo element.
 */
using System.Xml.Serialization;
using FenleNex.Win.SharedDependencies.MHL.Legacy;
namespace FenleNex.Win.SharedDependencies.MHL.Legacy
{
    public class SourceInfo
    {
        [System.Xml.Serialization.XmlAttribute("preset")]
        public string PresetName { get; set; }

        [System.Xml.Serialization.XmlElement("sourceinfofield")]
        public List<SourceInfoField> Fields { get; set; }

        public SourceInfo()
        {
            Fields = new List<SourceInfoField>();
        }
    }

    public class SourceInfoField
    {
        [System.Xml.Serialization.XmlAttribute("name")]
        public string Name { get; set; }

        [System.Xml.Serialization.XmlText()]
        public string Value { get; set; }

        public SourceInfoField(string name, string value)
        {
            this.Name = name;
            this.Value = value;
        }
        /// <summary>
        /// XmlSerializer needs a public parameterless constructor to create fields while reading.
        /// </summary>
        public SourceInfoField() { }
    }
}
