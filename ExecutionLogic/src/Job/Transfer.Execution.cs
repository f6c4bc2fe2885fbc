using System;
using IBusinessLogic.Entities.Job;
using IBusinessLogic.Entities.Nodes;
using Resources.Types;
using FenleNex.Win.SharedDependencies.Utilities.Collection;

namespace ExecutionLogic.Job
{
    public partial class Transfer
    {
        #region execution

        /// <summary>
        /// The transfer runs as part of its group, which copies the source once for all its
        /// transfers.
        /// </summary>
        public void Execute(object stateInfo)
        {
            TransferGroup.Execute(stateInfo);
        }

        /// <summary>
        /// A transfer that has not started yet ends at once; a running one is stopped by its group
        /// and then finishes as canceled. The group is told in either case, as it may be starting
        /// the transfer just now. The reason, when given, becomes the error description.
        /// </summary>
        public void Cancel(string reason = null)
        {
            if (_finishing)
            {
                return;
            }

            _canceledByUser = true;
            if (reason != null)
            {
                _errorDescription = reason;
            }

            if (this.Status.In(JobStatus.None, JobStatus.Waiting, JobStatus.PAUSED))
            {
                this.Finish(null);
            }

            TransferGroup.Cancel(Index);
        }

        private bool _finishing;

        /// <summary>
        /// Ends the transfer once: checks what landed on the destination, judges the results (or
        /// the exception), writes the logs and tells the listeners. EndTime is set once the logs
        /// are written.
        /// </summary>
        public void Finish(Exception exception)
        {
            lock (_lock)
            {
                if (_finishing)
                {
                    return;
                }

                _finishing = true;
            }

            ValidateTransferOnDestination();

            if (_canceledByUser)
            {
                this.Status = JobStatus.CANCELED;
            }
            else
            {
                SetJobStatus(exception);
            }

            this.DestinationNode.ReservedNumberOfBytesOnTheStorage -= TotalBytesToProcess;
            SetSourceNodeStateToNotify(Status);

            CreateTransferLogAndEvent(_canceledByUser);
            FirePostTransferIntegrations();

            EndTime = DateTime.Now;
            InvokeExecutionEvent();
        }

        #endregion
    }
}
