namespace IBusinessLogic.Entities.Process
{
    /// <summary>
    /// Marks the result one processor thread leaves in its slot of a process step.
    /// </summary>
    public interface IThreadProcessResult
    {
    }
}
