/*
 * Event data for job deletion, adding nothing to the base arguments.
 */
namespace IBusinessLogic.Entities.Job
{
    public class JobDeletionEventArgs : JobExecutionEventArgs
    {
    }
}
