namespace FenleNex.Win.SharedDependencies.Utilities.Hardware
{
    /// <summary>
    /// Hardware details of a storage device. FileCopyInformation only carries it along for the
    /// source and the destination.
    /// </summary>
    public class ExtendedStorageInformation
    {
    }
}
