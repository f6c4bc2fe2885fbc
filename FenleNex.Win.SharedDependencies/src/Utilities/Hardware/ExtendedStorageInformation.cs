namespace FenleNex.Win.SharedDependencies.Utilities.Hardware
{
    /// <summary>
    /// What the system tells about a disk beyond its size: whether it can be written, its file
    /// system, the interface it is connected by, its serial number and model.
    /// </summary>
    public class ExtendedStorageInformation
    {
        public AccessType Access { get; }
        public string FileSystem { get; }
        public string Interface { get; }
        public string SerialNumber { get; }
        public string Model { get; }

        public ExtendedStorageInformation(AccessType access, string fileSystem, string @interface, string serialNumber, string model)
        {
            Access = access;
            FileSystem = fileSystem;
            Interface = @interface;
            SerialNumber = serialNumber;
            Model = model;
        }
    }
}
