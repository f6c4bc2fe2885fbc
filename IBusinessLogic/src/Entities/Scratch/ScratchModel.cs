using System.Collections.Generic;
using System.Xml.Serialization;

namespace IBusinessLogic.Entities.Scratch
{
    /// <summary>
    /// The insert file that Scratch picks up from its watch folder: the project, group and timeline
    /// the clips go into, the log file Scratch reports to, and one slot per clip.
    /// </summary>
    [XmlRoot("scratch_xml")]
    public class ScratchModel
    {
        /// <summary>
        /// For the XmlSerializer.
        /// </summary>
        public ScratchModel()
        {
            Slots = new List<ScratchSlot>();
        }

        public ScratchModel(string logFile, string project, string baseName, string group, string timeline) : this()
        {
            LogFile = logFile;
            Project = project;
            BaseName = baseName;
            Group = group;
            Timeline = timeline;
        }

        [XmlAttribute("type")]
        public string Type { get; set; } = "insert";

        [XmlElement("log_file")]
        public string LogFile { get; set; }

        [XmlElement("project")]
        public string Project { get; set; }

        [XmlElement("base_name")]
        public string BaseName { get; set; }

        [XmlElement("group")]
        public string Group { get; set; }

        [XmlElement("construct")]
        public string Timeline { get; set; }

        [XmlElement("slot")]
        public List<ScratchSlot> Slots { get; set; }

        /// <summary>
        /// Adds a clip at the end of the timeline. The metadata may be null.
        /// </summary>
        public void AddSlot(string path, string name, string hashType, string hash, Dictionary<string, string> metadata)
        {
            var slot = new ScratchSlot
            {
                Path = path,
                Name = name,
                Checksum = new ScratchChecksum { Type = hashType, Value = hash }
            };

            if (metadata != null)
            {
                foreach (var field in metadata)
                {
                    slot.Metadata.Add(new ScratchMetadataField { Name = field.Key, Value = field.Value });
                }
            }

            Slots.Add(slot);
        }
    }

    public class ScratchSlot
    {
        [XmlElement("name")]
        public string Name { get; set; }

        [XmlElement("path")]
        public string Path { get; set; }

        [XmlElement("checksum")]
        public ScratchChecksum Checksum { get; set; }

        [XmlArray("metadata")]
        [XmlArrayItem("field")]
        public List<ScratchMetadataField> Metadata { get; set; } = new List<ScratchMetadataField>();
    }

    public class ScratchChecksum
    {
        [XmlAttribute("type")]
        public string Type { get; set; }

        [XmlText]
        public string Value { get; set; }
    }

    public class ScratchMetadataField
    {
        [XmlAttribute("name")]
        public string Name { get; set; }

        [XmlText]
        public string Value { get; set; }
    }
}
