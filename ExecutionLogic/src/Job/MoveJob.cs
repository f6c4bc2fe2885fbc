/*
 * Runs a move as one pass over the job's process queue. The first running transfer supplies the
 * destination side, and a MoveManager carries out the move. Its results arrive through a notifying
 * queue that the job's handler drains. Afterwards the job is marked finished and every running
 * transfer is finished. A transfer that is still waiting starts another run.
 */
using System.Collections.Concurrent; 
using System.Threading.Tasks;
using IBusinessLogic.Entities.Job; 
using IBusinessLogic.Entities.Nodes; 
using Parallel = System.Threading.Tasks.Parallel; 
using IBusinessLogic.Exceptions; 
using IBusinessLogic.Entities.Process; 
using log4net; 
using Resources.Types; 
using ExecutionLogic.DataModels; 
using ExecutionLogic.Process; 
using FenleNex.Win.SharedDependencies.Utilities.Formatting; 
using FenleNex.Win.SharedDependencies.Utilities.ExtendedClasses; 
using ExecutionLogic.Logic; 
using System.IO.MemoryMappedFiles;
using Resources; 

namespace ExecutionLogic.Job
{
    public class MoveJob : TransferJob
    {
        public MoveJob(IBusinessLogic.Entities.Nodes.SourceNode source, DestinationNode[] destinations, OffShootMode offShootMode) : base(source, destinations, offShootMode, true)
        {
            _transferType = TransferType.MOVE;
            _sourceLegacychecksumCount = 0;
            _destinationLegacychecksumCount = 0;
        }

        protected override void ExecuteProcessQueue()
        {
            // Only the first running transfer is read; its process list, sizes, storage and
            // progress objects form the destination side.
            ITransfer transfer = _runningTransfers[0];

            transfer.TransferType = _transferType;

            var sourceReadInformation = new SourceReadInformation(ProcessQueue, TotalBytesToProcess, SourceNode.Storage, new List<HashTypeEnum>());
            var destinationTransferInformation = new DestinationTransferInformation(transfer.ProcessList, transfer.TotalBytesToProcess, -1, transfer.DestinationNode.Storage, 
                transfer.WriteProgress, transfer.VerificationProgress, new List<HashTypeEnum>(), 0, ((IJob)transfer).SourceNode.WorkFlow.SortIntoFoldersIsUsed);

            _resultQueue = new NotifyingConcurrentQueue<Tuple<IProcess, IThreadProcessResult[]>>();
            // The queue goes by reference, so the manager fills the same instance whose
            // ItemEnqueued event is hooked before Execute starts.
            _transferManager = new ExecutionLogic.Logic.MoveManager(sourceReadInformation, destinationTransferInformation, _transferTokenSource, ref _resultQueue);
            _resultQueue.ItemEnqueued += ResultQueue_ItemEnqueued;

            _transferManager.Execute();

            _state = TransferJob.State.FINISHED;
            // Each Finish runs on its own task and is waited for, so the loop returns only once
            // every running transfer has finished.
            Parallel.ForEach(_runningTransfers, transfer => Task.Run(() => transfer.Finish(null)).Wait());

            // A transfer still waiting after this pass makes the job start and execute once more.
            if (Transfers.Any(transfer => transfer.Status == JobStatus.Waiting))
            {
                Start();
                Execute(null);
            }
        }
    }
} 
