using System.Linq;
using IBusinessLogic.Entities.Job;
using IBusinessLogic.Entities.Plan;
using JobEventArgs = IBusinessLogic.Entities.Job.JobEventArgs;

namespace BusinessLogic.Engine
{
    /// <summary>
    /// Verification of a finished transfer against the checksums of its copy, and the repair of
    /// each file that fails it from the source or another destination of the same source.
    /// </summary>
    public partial class LANRINIAEngineProvider
    {
        /// <summary>
        /// Reads the files the transfer copied back from its destination and checks them; a file
        /// that fails is repaired by a repair job of the same plan. Null when the transfer is not
        /// one of the engine's.
        /// </summary>
        public IVerificationJob VerifyTransfer(ITransfer transfer)
        {
            IPlan plan;
            lock (_transfersLock)
            {
                plan = _plans.FirstOrDefault(candidate => candidate.Jobs.Contains(transfer));
            }

            if (plan == null)
            {
                return null;
            }

            var verificationJob = plan.CreateVerificationJob(transfer);
            verificationJob.ExecutionEvent += (sender, eventArgs) =>
            {
                if (eventArgs is JobEventArgs.VerificationFailedEventArgs verificationFailed)
                {
                    RepairFile(plan, verificationJob, verificationFailed);
                }
            };
            StartJob(verificationJob);
            return verificationJob;
        }

        private void RepairFile(IPlan plan, IVerificationJob verificationJob, JobEventArgs.VerificationFailedEventArgs verificationFailed)
        {
            var repairJob = plan.CreateRepairJob(verificationJob, verificationFailed.VerificationResult);
            if (repairJob != null)
            {
                repairJob.DetermineSourceToRepairFrom(ConnectedStorage.ToList());
                StartJob(repairJob);
            }
        }
    }
}
