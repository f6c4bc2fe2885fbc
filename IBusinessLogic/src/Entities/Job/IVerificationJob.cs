namespace IBusinessLogic.Entities.Job
{
    /// <summary>
    /// Verifies the files of a finished transfer again.
    /// </summary>
    public interface IVerificationJob : IJob
    {
    }
}
