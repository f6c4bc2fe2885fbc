/*
 * XML attribute models for the firmware catalog: a package's versions, file paths and destructive
 * flag, one From/To upgrade step, and a culture-tagged text value. The destructive flag reaches
 * XML only through a string proxy property, while code reads the bool.
 */
using System;
using System.Xml.Serialization;

namespace IXDEFEN.Models
{
    public class FirmwarePackage
    {
        [XmlAttribute("FunctionalVersion")]
        public string FunctionalVersion { get; set; }

        /// <summary>
        /// Matched case-insensitively against requested versions and against update To values.
        /// </summary>
        [XmlAttribute("DisplayVersion")]
        public string DisplayVersion { get; set; }

        [XmlAttribute("FileName")]
        public string FileName { get; set; }

        /// <summary>
        /// May be absent; a null value drops the header option from the update command.
        /// </summary>
        [XmlAttribute("HeaderFileName")]
        public string HeaderFileName { get; set; }

        [XmlAttribute("IsDestructive")]
        public string IsDestructiveString
        {
            get => IsDestructive.ToString().ToLower();
            // Only a case-insensitive "true" sets the flag, so any other text, such as "1" or
            // "yes", gives false, and a missing attribute leaves the default false.
            set => IsDestructive = string.Equals(value, "true", StringComparison.OrdinalIgnoreCase) || 
                                   string.Equals(value, "True", StringComparison.OrdinalIgnoreCase);
        }

        [XmlIgnore] // by removing this, our serialization did not work.
        public bool IsDestructive { get; set; }
    }

    public class FirmwareUpdate
    {
        [XmlAttribute("From")]
        public string From { get; set; }

        [XmlAttribute("To")]
        public string To { get; set; }
    }

    public class LocalizedString
    {
        [XmlAttribute("Culture")]
        public string Culture { get; set; }

        [XmlText]
        public string Value { get; set; }
    }
}
