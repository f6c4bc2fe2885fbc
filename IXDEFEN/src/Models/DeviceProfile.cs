/*
 * XML shape of one Device entry in the profiles catalog: an ID attribute, From/To update steps
 * read from FirmwareUpdate child elements, and the volume label and name, each given as String
 * elements tagged with a culture.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace IXDEFEN.Models
{
    public class DeviceProfile
    {
        [XmlAttribute("ID")]
        public string ID { get; set; }

        [XmlElement("FirmwareUpdates")]
        public FirmwareUpdates FirmwareUpdates { get; set; }

        [XmlElement("VolumeLabel")]
        public StringContainer VolumeLabel { get; set; }

        [XmlElement("Name")]
        public StringContainer Name { get; set; }
    }

    public class FirmwareUpdates
    {
        [XmlElement("FirmwareUpdate")]
        public List<FirmwareUpdate> Updates { get; set; }
    }

    public class StringContainer
    {
        [XmlElement("String")]
        public List<LocalizedString> Strings { get; set; }
    }
}
