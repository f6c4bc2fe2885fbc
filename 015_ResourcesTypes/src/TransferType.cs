namespace Resources.Types
{
    /// <summary>
    /// Kind of transfer job.
    /// </summary>
    public enum TransferType
    {
        FASTLANE,
        BACKUP,
        ARCHIVE,
        MOVE
    }
}
