namespace IBusinessLogic.Entities.Job
{
    /// <summary>
    /// Shared base type so job event handlers can accept any job event.
    /// </summary>
    public class JobExecutionEventArgs
    {
        //Base class for the job classes
    }
}
