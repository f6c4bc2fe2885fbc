namespace IBusinessLogic.Entities.Job
{
    /// <summary>
    /// Extracts the metadata and thumbnails of the clips of a finished transfer.
    /// </summary>
    public interface IMetadataAndThumbnailJob : IJob
    {
    }
}
