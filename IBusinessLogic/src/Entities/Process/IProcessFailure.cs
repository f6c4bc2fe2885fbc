namespace IBusinessLogic.Entities.Process
{
    /// <summary>
    /// Marks a result that failed; Message tells why.
    /// </summary>
    public interface IProcessFailure : IProcessResult
    {
    }
}
