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
        MOVE,
        // named so by the engine's jobs (IBusinessLogic/ExecutionLogic)
        Copy,
        Verify,
        FullVerify
    }
}
