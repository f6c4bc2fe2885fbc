/*
 * Plain data about a mounted disk. DiskAdded copies every property into the script message, while
 * the removed, busy and idle events use only RootFilePath and Title.
 */
using System;

namespace EventLogging.Interfaces
{
    public class DiskInformation
    {
        public bool Allowed { get; set; }
        public double DiskSize { get; set; }
        public double AvailableDiskSpace { get; set; }
        public DateTime MountedAt { get; set; }
        public string DeviceName { get; set; }
        public string Title { get; set; }
        public string RootFilePath { get; set; }
        public bool Hidden { get; set; }
        public string ProtocolName { get; set; }
        public string VolumeKind { get; set; }
        public string ModelName { get; set; }
    }
}
