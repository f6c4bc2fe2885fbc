/*
 * Root object that XmlSerializer builds from Profiles.xml: a Profiles element holding a
 * FirmwarePackages list of FirmwarePackage items and a Devices list of Device items.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace IXDEFEN.Models
{
    [XmlRoot("Profiles")]
    public class DeviceProfiles
    {
        [XmlArray("FirmwarePackages")]
        [XmlArrayItem("FirmwarePackage")]
        public List<FirmwarePackage> FirmwarePackages { get; set; }

        [XmlArray("Devices")]
        [XmlArrayItem("Device")]
        public List<DeviceProfile> Devices { get; set; }
    }
}
