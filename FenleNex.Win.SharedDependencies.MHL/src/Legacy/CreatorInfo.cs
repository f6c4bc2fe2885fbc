using XmlHelpers = FenleNex.Win.SharedDependencies.MHL.Legacy.XmlmodelHelper;

namespace FenleNex.Win.SharedDependencies.MHL.Legacy
{
    /// <summary>
    /// Dates are serialized as the string properties; Started and Finished convert to and from
    /// those strings on each access.
    /// </summary>
    public class CreatorInfo
    {
        [System.Xml.Serialization.XmlElement("name")]
        public string Name { get; set; } // The Name of the user creating the MHL file
        [System.Xml.Serialization.XmlElement("username")]
        public string UserName { get; set; } // The username of the user creating the MHL file
        [System.Xml.Serialization.XmlElement("hostname")]
        public string HostName { get; set; } // The host name of the machine creating the MHL file
        [System.Xml.Serialization.XmlElement("tool")]
        public string ApplicationFullVersionName { get; set; } // the application creating the MHL file
        [System.Xml.Serialization.XmlElement("startdate")]
        public string StartDate { get; set; } // the string version of the time when the MHL creation process is started (YYYY-MM-DDThh:mm:ssZ (e.g. 2017-03-29T14:53:21Z))
        /// <summary>
        /// Reading parses StartDate and throws if it is unset, because DateTime.Parse rejects null.
        /// Writing appends Z without converting the time, so assign a UTC value.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore()]
        public DateTime Started { get => XmlHelpers.ToUniversalSortableDateTime(this.StartDate); set => this.StartDate = XmlHelpers.ToUniversalSortableDateTimeString(value); }
        [System.Xml.Serialization.XmlElement("finishdate")]
        public string FinishDate { get; set; } // the time when the MHL creation process is finished (YYYY-MM-DDThh:mm:ssZ (e.g. 2017-03-29T14:53:21Z))
        /// <summary>
        /// Same conversion as Started, backed by FinishDate.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore()]
        public DateTime Finished { get => XmlHelpers.ToUniversalSortableDateTime(this.FinishDate); set => this.FinishDate = XmlHelpers.ToUniversalSortableDateTimeString(value); }
    }
}
