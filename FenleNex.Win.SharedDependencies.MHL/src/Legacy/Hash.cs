using XmlHelpers = FenleNex.Win.SharedDependencies.MHL.Legacy.XmlmodelHelper;
using FenleNex.Win.SharedDependencies.MHL.Interfaces;

namespace FenleNex.Win.SharedDependencies.MHL.Legacy
{
    /// <summary>
    /// Legacy per-file entry; the DateTime properties are ignored by the serializer and wrap the
    /// string fields that are actually written.
    /// </summary>
    public class Hash :IHashType
    {
        [System.Xml.Serialization.XmlElement("file")]
        public string FileIncludingDirectoryPath { get; set; } // the relative file path to the file or the directory on the volume including the mounting point
        [System.Xml.Serialization.XmlElement("size")]
        public long Size { get; set; } // the file size in bytes
        /// <summary>
        /// Reading parses LastModification and throws if it is unset. Writing appends Z without
        /// converting, so assign a UTC value.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore()]
        public DateTime LastModificationDate { get => XmlHelpers.ToUniversalSortableDateTime(this.LastModification); set => this.LastModification = value.ToUniversalSortableDateTimeString(); }
        [System.Xml.Serialization.XmlElement("lastmodificationdate")]
        public string LastModification { get; set; } // the last modification date, it is in ISO 8601 format: YYYY-MM-DDThh:mm:ssZ e.g. 2017-03-29T14:53:21Z
        /// <summary>
        /// Big- and little-endian xxhash64 values are separate elements; a null value leaves its
        /// element out.
        /// </summary>
        [System.Xml.Serialization.XmlElement("xxhash64be")]
        public string Xx64HashBE { get; set; } // stores the hash of the file in xxhash big endian
        [System.Xml.Serialization.XmlElement("xxhash64")]
        public string Xx64Hash { get; set; } // stores the hash of the file in xxhash little endian
        [System.Xml.Serialization.XmlElement("md5")]
        public string Md5Hash { get; set; } //  stores the hash of the file as md5 (optional)
        [System.Xml.Serialization.XmlElement("sha1")]
        public string Sha1Hash { get; set; } //  stores the hash of the file as sha1 (optional)

        [System.Xml.Serialization.XmlElement("c4")]
        public string C4Hash { get; set; } //  stores the hash of the file as c4 (base58 encoded) (optional)
        /// <summary>
        /// Read by GetHashDate; an entry without the optional hashdate element reads as
        /// DateTime.MinValue.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore()]
        public DateTime HashDate { get => this.HashDateCreation == null ? DateTime.MinValue : XmlHelpers.ToUniversalSortableDateTime(this.HashDateCreation); set => this.HashDateCreation = value.ToUniversalSortableDateTimeString(); }
        [System.Xml.Serialization.XmlElement("hashdate")]
        public string HashDateCreation { get; set; } // indicates the date when the hash was generated (optional)
        [System.Xml.Serialization.XmlElement("clipinfo")]
        public ClipInfo ClipInfo { get; set; } 

        /// <summary>
        /// ClipInfo starts empty, so an empty clipinfo element is written unless it is set to null.
        /// </summary>
        public Hash()
        {
            ClipInfo = new ClipInfo();
        }
    }
}
