/*
 * Event data for a job restart, adding nothing to the base arguments.
 */
namespace IBusinessLogic.Entities.Job.JobEventArgs
{
    public class JobRestartEventArgs : JobExecutionEventArgs
    {
    }
}
