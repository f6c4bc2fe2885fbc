namespace EventLogging.Interfaces
{
    /// <summary>
    /// Copy file processing.
    /// </summary>
    public interface ICopyFileProcessing
    {
        /// <summary>
        /// Copy file success.
        /// </summary>
        void ProcessingSuccess(string extension, long size);

        /// <summary>
        /// Copy file skipped.
        /// </summary>
        void ProcessingSkipped(long size);

        /// <summary>
        /// Copy file failure.
        /// </summary>
        void ProcessingFailure(long errorNumber, bool errorOnSource, bool errorOnFile, string errorMessage);
    }
}
