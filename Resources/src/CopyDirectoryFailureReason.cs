namespace Resources.Types
{
    /// <summary>
    /// Directory-level counterpart of CopyFileFailureReason, with fewer cases.
    /// </summary>
    public enum CopyDirectoryFailureReason
    {
        INDEXINGFAILED,
        OTHER,
        FILTERED,
        // named so by the engine's jobs (IBusinessLogic/ExecutionLogic)
        FailedMHL
    }
}
