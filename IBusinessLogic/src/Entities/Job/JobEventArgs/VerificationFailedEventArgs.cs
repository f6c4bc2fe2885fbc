/*
 * Event data for a failed verification, carrying the process result, which is set only in the
 * constructor.
 */
using IBusinessLogic.Entities.Process;

namespace IBusinessLogic.Entities.Job.JobEventArgs
{
    public class VerificationFailedEventArgs : JobExecutionEventArgs
    {
        public VerificationFailedEventArgs(IProcessResult verificationResult)
        {
            VerificationResult = verificationResult;
        }

        public IProcessResult VerificationResult { get; private set; }
    }
}
