namespace IBusinessLogic.Entities.Job
{
    /// <summary>
    /// Verifies a folder against its MHL files.
    /// </summary>
    public interface IMhlVerificationJob : IJob
    {
        string MhlFilePath { get; }
        int ReadProgress { get; }
        int VerificationProgress { get; }
        int TotalFilesToProcess { get; }
        bool MhlVerificationLogAvailable { get; }
    }
}
