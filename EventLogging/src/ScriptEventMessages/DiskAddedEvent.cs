/*
 * Message sent when a disk is added. Each property of DiskInformation is copied here one to one,
 * except MountedAt, which arrives as a 14-digit timestamp string. Every JSON key carries the
 * DiskAdded_ prefix, so each field is named after the event. DiskSize and AvailableDiskSpace stay
 * as doubles in whatever unit the caller supplies, and nothing is converted here.
 */
using Newtonsoft.Json;

namespace EventLogging.Interfaces.ScriptEventMessages
{
    class DiskAddedEvent : EventBase
    {
        [JsonProperty(PropertyName = "DiskAdded_allowed")]
        public bool Allowed { get; set; }
        [JsonProperty(PropertyName = "DiskAdded_availableDiskSpace")]
        public double AvailableDiskSpace { get; set; }
        [JsonProperty(PropertyName = "DiskAdded_deviceName")]
        public string DeviceName { get; set; }
        [JsonProperty(PropertyName = "DiskAdded_diskSize")]
        public double DiskSize { get; set; }
        [JsonProperty(PropertyName = "DiskAdded_hidden")]
        public bool Hidden { get; set; }
        [JsonProperty(PropertyName = "DiskAdded_modelName")]
        public string ModelName { get; set; }
        [JsonProperty(PropertyName = "DiskAdded_mountedAt")]
        public string MountedAt { get; set; }
        [JsonProperty(PropertyName = "DiskAdded_protocolName")]
        public string ProtocolName { get; set; }
        [JsonProperty(PropertyName = "DiskAdded_rootFilePath")]
        public string RootFilePath { get; set; }
        [JsonProperty(PropertyName = "DiskAdded_title")]
        public string Title { get; set; }
        [JsonProperty(PropertyName = "DiskAdded_volumeKind")]
        public string VolumeKind { get; set; }        
    }
}
