/*
 * Runs one source's copy to several destinations in passes. Start moves the group to WAITING, and
 * Execute takes it to RUNNING and snapshots the waiting transfers. Execute then indexes the
 * source, has each of those transfers index its destination, and queues the files and folders that
 * at least one of them needs. A CopyManager copies that queue; results come back through a
 * notifying queue and go to the running transfers by position. _state is guarded by _stateLock,
 * and _runningTransfers, _transferTokenSource and _transferManager are shared with Cancel. After a
 * pass ends, transfers that began waiting during it get a new pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using EventLogging.Interfaces;
using ExecutionLogging;
using ExecutionLogic.DataModels;
using ExecutionLogic.Logic;
using ExecutionLogic.Process;
using IBusinessLogic.Entities.Job;
using IBusinessLogic.Entities.Job.JobEventArgs;
using IBusinessLogic.Entities.Nodes;
using IBusinessLogic.Entities.Process;
using IBusinessLogic.Entities.Review;
using IBusinessLogic.Entities.WorkFlow;
using log4net;
using OffShootSettings;
using Resources.Types;
using ExecutionLogic.Sidecar;
using FenleNex.Win.SharedDependencies.HermesController;
using FenleNex.Win.SharedDependencies.HermesController.DirectoryParser;
using FenleNex.Win.SharedDependencies.MHL;
using FenleNex.Win.SharedDependencies.Utilities.ExtendedClasses;
using FenleNex.Win.SharedDependencies.Utilities.Guids;

namespace ExecutionLogic.Job
{
    /// <summary>
    /// The transfer group of one source: one Transfer per destination, all fed by a single pass
    /// over the source. Execute indexes the source, lets each transfer index its destination,
    /// copies what any destination needs through a CopyManager, and hands each destination's
    /// results to its transfer, which finishes itself.
    /// </summary>
    public class TransferJob : ITransferGroup
    {
        protected static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// One GB mode stops each destination once this many bytes are written.
        /// </summary>
        public const long ONE_GB_TRANSFER_LIMIT = 1024L * 1024 * 1024;

        /// <summary>
        /// NEW after construction, WAITING after Start, RUNNING during a pass, FINISHED after it;
        /// Start can move FINISHED back to WAITING for another pass.
        /// </summary>
        public enum State
        {
            NEW,
            WAITING,
            RUNNING,
            FINISHED
        }

        #region Events
        public event JobExecutionEventHandler ExecutionEvent;
        public event IndexingFinishedEventHandler IndexingFinishedEvent;
        #endregion

        #region fields
        /// <summary>
        /// Guards _state and the snapshot and token replacement at the start of Execute, so a
        /// second Execute can't begin the same pass.
        /// </summary>
        protected readonly object _stateLock = new object();
        protected State _state;
        protected TransferType _transferType;
        /// <summary>
        /// Both counts start at the source workflow's legacy checksum count and are passed to
        /// ProcessIThreadProcessResults for each result.
        /// </summary>
        protected int _sourceLegacychecksumCount;
        protected int _destinationLegacychecksumCount;
        /// <summary>
        /// Snapshot of the transfers that were Waiting when the current pass began; its order fixes
        /// which result index belongs to which transfer.
        /// </summary>
        protected List<ITransfer> _runningTransfers = new List<ITransfer>();
        /// <summary>
        /// A new queue is made for each copy, in ExecuteProcessQueue.
        /// </summary>
        protected NotifyingConcurrentQueue<Tuple<IProcess, IThreadProcessResult[]>> _resultQueue;
        /// <summary>
        /// Null until the first copy starts, which is why Cancel calls it with ?.
        /// </summary>
        protected ITransferManager _transferManager;
        protected CancellationTokenSource _transferTokenSource = new CancellationTokenSource();
        protected readonly OffShootMode _offShootMode;
        /// <summary>
        /// Empty until IndexSource replaces it with the scopes the MHL controller found on the
        /// source.
        /// </summary>
        private HashSet<string> _ascMhlScopes = new HashSet<string>();
        #endregion

        #region interface getters
        public List<ITransfer> Transfers { get; private set; }
        public Guid Identifier { get; private set; }
        public Guid CascadingId { get; private set; }
        public Guid OriginalSourceId { get; private set; }
        public SourceNode SourceNode { get; private set; }
        public IProcessListWithSize ListWithSize { get; private set; }
        public Queue<IProcess> ProcessQueue { get; private set; } = new Queue<IProcess>();
        public List<HermesParsedClip> Clips { get; private set; } = new List<HermesParsedClip>();
        public long TotalBytesToProcess { get; private set; }
        #endregion

        #region Constructors

        /// <summary>
        /// One destination, not a move, Guid.Empty as cascading id and the source's own identifier
        /// as original source.
        /// </summary>
        public TransferJob(SourceNode source, DestinationNode destination, OffShootMode offShootMode)
            : this(source, new[] { destination }, offShootMode, false)
        {
        }

        public TransferJob(SourceNode source, DestinationNode[] destinations, OffShootMode offShootMode, bool isMove)
            : this(source, destinations, offShootMode, isMove, Guid.Empty, source.Identifier)
        {
        }

        /// <summary>
        /// A cascading group copies on from a destination of an earlier transfer (cascadingJobId),
        /// which copied the original source (cascadingSourceId).
        /// </summary>
        public TransferJob(SourceNode source, DestinationNode[] destinations, OffShootMode offShootMode, Guid cascadingJobId, Guid cascadingSourceId)
            : this(source, destinations, offShootMode, false, cascadingJobId, cascadingSourceId)
        {
        }

        /// <summary>
        /// Builds one Transfer per destination, with its index being the destination's position in
        /// the array; for example, two destinations give transfers with indexes 0 and 1. Cancel and
        /// fatal failures find a transfer by that index.
        /// </summary>
        private TransferJob(SourceNode source, DestinationNode[] destinations, OffShootMode offShootMode, bool isMove, Guid cascadingJobId, Guid originalSourceId)
        {
            SourceNode = source;
            Identifier = Guid.NewGuid();
            CascadingId = cascadingJobId;
            OriginalSourceId = originalSourceId;
            _offShootMode = offShootMode;
            _state = State.NEW;
            // A missing workflow gives Copy.
            _transferType = source.WorkFlow?.CheckpointEnabled == true ? TransferType.Verify : TransferType.Copy;
            // A missing workflow or legacy checksum list gives 0.
            _sourceLegacychecksumCount = source.WorkFlow?.LegacyChecksums?.Count ?? 0;
            _destinationLegacychecksumCount = _sourceLegacychecksumCount;

            Transfers = new List<ITransfer>();
            for (int index = 0; index < destinations.Length; index++)
            {
                var destination = destinations[index];
                var fileCopyInformation = new FileCopyInformation(
                    GuidHelper.CombineGuids(source.Identifier, destination.Identifier),
                    source.Storage.VolumeName,
                    source.Storage.ExtendedInformation,
                    destination.Storage.VolumeName,
                    destination.Storage.ExtendedInformation,
                    new[] { source.WorkFlow?.RenamingIsUsed ?? false, source.WorkFlow?.FolderFormatIsUsed ?? false, source.WorkFlow?.FileFilterIsUsed ?? false, source.WorkFlow?.LabelPatternIsUsed ?? false },
                    source.WorkFlow?.Name,
                    ReviewHelper.ReviewCollectionToDictionary(source.WorkFlow?.SourceReview),
                    source.WorkFlow?.CheckpointEnabled ?? false,
                    source.WorkFlow?.CheckpointMode ?? default);

                var transfer = new Transfer(
                    this,
                    index,
                    GuidHelper.CombineGuids(source.Identifier, destination.Identifier),
                    source,
                    destination,
                    IOLogic.GetDestinationRootFolder(destination.Path, source),
                    fileCopyInformation,
                    new ExecutionLog(source, destination, isMove, Identifier, originalSourceId),
                    SidecarProcessors.Create(source, destination));
                // Each transfer gets the group's transfer type, decided once from the checkpoint
                // setting.
                transfer.TransferType = _transferType;
                Transfers.Add(transfer);
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Readies the group to run. A group that is running takes the newly waiting transfers in a
        /// pass of their own once the current one ends.
        /// </summary>
        public bool Start()
        {
            // Returns false only while a pass runs; from NEW, WAITING or FINISHED the group
            // becomes WAITING.
            lock (_stateLock)
            {
                if (_state == State.RUNNING)
                {
                    return false;
                }

                _state = State.WAITING;
                return true;
            }
        }

        public void Execute(object stateInfo)
        {
            lock (_stateLock)
            {
                // Execute without a prior successful Start, or while another pass holds RUNNING,
                // returns at once.
                if (_state != State.WAITING)
                {
                    return;
                }

                _state = State.RUNNING;
                // Transfers that become Waiting after this snapshot are left for the follow-up
                // pass.
                _runningTransfers = Transfers.Where(transfer => transfer.Status == JobStatus.Waiting).ToList();
                // A pass stopped by cancelling all of its transfers leaves the token cancelled;
                // the transfers started meanwhile get a pass of their own with a new one.
                if (_transferTokenSource.IsCancellationRequested)
                {
                    _transferTokenSource = new CancellationTokenSource();
                }
            }

            try
            {
                // With no waiting transfer, nothing is indexed and the state goes straight to
                // FINISHED.
                if (_runningTransfers.Count > 0)
                {
                    IndexSource();

                    // True only with a workflow that renames and whose rename pattern leaves out
                    // the original file name; each destination's indexing is told this.
                    var renameWithoutOriginalFileName = SourceNode.WorkFlow != null && SourceNode.WorkFlow.RenamingIsUsed && !SourceNode.WorkFlow.OriginalFileNameInRenamePattern;
                    foreach (var transfer in _runningTransfers)
                    {
                        transfer.IndexDestination(ListWithSize.ProcessList, renameWithoutOriginalFileName, false);
                    }

                    // Only what at least one destination still needs is read from the source.
                    ProcessQueue = new Queue<IProcess>(ListWithSize.ProcessList.Where(process =>
                        (process is ProcessFile || process is ProcessFolder) && _runningTransfers.Any(transfer => transfer.ProcessList.ContainsKey(process.Index))));
                    // Only queued files count, not folders; for example, queued files of 3 GB and
                    // 1 GB give 4 GB, while a file no destination needs adds nothing.
                    TotalBytesToProcess = ProcessQueue.OfType<ProcessFile>().Sum(processFile => processFile.FileInformation.Size);

                    foreach (var transfer in _runningTransfers)
                    {
                        // Each running transfer is started before the copy, so it is ready for the
                        // results ResultQueue_ItemEnqueued hands it.
                        transfer.StartProcessing();
                    }

                    ExecuteProcessQueue();
                }
            }
            catch (Exception exception)
            {
                _logger.Error($"Transfer of {SourceNode.CommonPath} failed: {exception.Message}");
                // Any exception from indexing or copying ends each running transfer with that
                // exception; Transfer.Finish ignores a second call, so a transfer already finished
                // stays as it was.
                _runningTransfers.ForEach(transfer => transfer.Finish(exception));
            }
            finally
            {
                lock (_stateLock)
                {
                    // Set in finally so that, even after a failure, Start can ready the group
                    // again.
                    _state = State.FINISHED;
                }
            }

            // The transfers that were started while this pass ran get a pass of their own.
            if (Transfers.Any(transfer => transfer.Status == JobStatus.Waiting) && Start())
            {
                // Each follow-up pass runs as a nested call, one level deeper per pass.
                Execute(stateInfo);
            }
        }

        /// <summary>
        /// Cancels one transfer. The copy itself stops once no running transfer is left.
        /// </summary>
        public void Cancel(int index)
        {
            // Before the copy manager exists this does nothing; ExecuteProcessQueue stops already
            // canceled transfers once it creates it.
            _transferManager?.Cancel(index);

            // The copy stops only when every running transfer is canceled or is the one canceled
            // now; for example, with two running and one already CANCELED, cancelling the other
            // cancels the token. With no running transfer nothing is stopped.
            if (_runningTransfers.Count > 0 && _runningTransfers.All(transfer => transfer.Status == JobStatus.CANCELED || transfer.Index == index))
            {
                _transferTokenSource.Cancel();
                (_transferManager as CopyManager)?.KickSynchronization();
            }
        }

        public HashSet<string> GetAscMhlScopesOnSource()
        {
            return _ascMhlScopes;
        }

        /// <summary>
        /// Takes the clips found by the group that filled this group's source.
        /// </summary>
        public void SetCascadingProcessList(Dictionary<long, string> processList, IProcessListWithSize listWithSize, List<HermesParsedClip> clips, string previousCommonPath)
        {
            // Clips set here keep IndexSource from indexing clips again, as it does so only when
            // none are held; null becomes an empty list.
            Clips = clips ?? new List<HermesParsedClip>();
        }

        #endregion

        #region Processing

        private void IndexSource()
        {
            // The controller shares the pass's token source and reads through the source storage,
            // collecting the hashes and scopes of MHLs it meets while the list is built.
            var mhlController = new MhlController(_transferTokenSource, SourceNode.Storage.FileOrFolderExists, SourceNode.Storage.StreamProvider.GetStream);
            ListWithSize = IOLogic.BuildFileAndFolderQueue(SourceNode, _transferTokenSource.Token, mhlController, false);
            // Finalized after the list is built, so its file hashes and scopes are complete before
            // they are used below.
            mhlController.FinalizeMhlProcessing();

            // Hashes of files already listed in an MHL on the source save their re-read.
            IOLogic.EnhanceProcessListWithExistingHashTypes(mhlController.FileHashes, ListWithSize.ProcessList, SourceNode.WorkFlow.HashType);
            _ascMhlScopes = mhlController.Scopes;

            // The clips of the source, for the media reports: their metadata and stills are
            // extracted once the copy is done (a chained group takes those of its feeding group).
            if (Clips.Count == 0 && SettingProvider.Instance.GetValue<bool>("ReportingMedia"))
            {
                // Waits for clip indexing on this thread; the pass's token can cancel it.
                Clips = HermesController.Instance.IndexPaths(SourceNode.Paths, cancellationToken: _transferTokenSource.Token).GetAwaiter().GetResult();
            }

            if (ListWithSize.ContentDate.HasValue)
            {
                SourceNode.ContentDate = ListWithSize.ContentDate;
                // The content date found while indexing goes to the source node and to each
                // running Transfer.
                _runningTransfers.OfType<Transfer>().ToList().ForEach(transfer => transfer.UpdateContentDate(ListWithSize.ContentDate.Value));
            }

            // Raised after the source list and clips are ready, with the total size indexed and
            // the group's identifier.
            IndexingFinishedEvent?.Invoke(this, new IndexingFinishedEventArgs(ListWithSize.TotalSizeIndexed, Identifier));
        }

        protected virtual void ExecuteProcessQueue()
        {
            var legacyChecksums = SourceNode.WorkFlow?.LegacyChecksums ?? new List<HashTypeEnum>();
            // One GB mode passes the limit to each destination, and -1 is passed in other modes.
            var transferLimit = _offShootMode == OffShootMode.ONE_GB ? ONE_GB_TRANSFER_LIMIT : -1;
            var fileCopyParameters = IOLogic.GetCurrentIOParameters();
            // The workflow's hash type overrides the current I/O parameters' hash type when a
            // workflow exists.
            fileCopyParameters.HashType = SourceNode.WorkFlow?.HashType ?? fileCopyParameters.HashType;

            var sourceReadInformation = new SourceReadInformation(ProcessQueue, TotalBytesToProcess, SourceNode.Storage, legacyChecksums);
            // Built in _runningTransfers order, each with its transfer's Index, so result k from
            // the copy maps to the k-th running transfer.
            var destinationTransferInformation = _runningTransfers.Select(transfer => new DestinationTransferInformation(
                transfer.ProcessList,
                transfer.TotalBytesToProcess,
                transferLimit,
                transfer.DestinationNode.Storage,
                transfer.WriteProgress,
                transfer.VerificationProgress,
                legacyChecksums,
                transfer.Index,
                SourceNode.WorkFlow?.SortIntoFoldersIsUsed ?? false)).ToList();

            _resultQueue = new NotifyingConcurrentQueue<Tuple<IProcess, IThreadProcessResult[]>>();
            // Attached before the queue is handed to CopyManager, so each result is routed as soon
            // as it is enqueued.
            _resultQueue.ItemEnqueued += ResultQueue_ItemEnqueued;

            var copyManager = new CopyManager(sourceReadInformation, destinationTransferInformation, _transferTokenSource, fileCopyParameters,
                IOLogic.GetBufferSizeRules(fileCopyParameters.UseReadCache), ref _resultQueue, SourceNode.WorkFlow?.CheckpointEnabled ?? true);
            // A fatal failure is routed to the transfer whose Index matches the failing
            // destination.
            copyManager.FatalExceptionOnProcessor += TransferManager_FatalExceptionOnProcessor;
            _transferManager = copyManager;
            // A transfer stopped before the copy manager was there is stopped on it now.
            _runningTransfers.Where(transfer => transfer.Status == JobStatus.CANCELED).ToList().ForEach(transfer => copyManager.Cancel(transfer.Index));

            // Once Execute returns, each running transfer is finished, since transfers with
            // skipped items don't receive results for them.
            _transferManager.Execute();

            // Transfers that skipped items get no result for them, so each is finished here.
            _runningTransfers.ForEach(transfer => transfer.Finish(null));
        }

        protected void ResultQueue_ItemEnqueued(object sender)
        {
            // Drains every waiting item on each notification, not only the one that raised it.
            while (_resultQueue.TryDequeue(out var processWithResults))
            {
                // Without a workflow, XXH64 is the hash type.
                var results = IOLogic.ProcessIThreadProcessResults(processWithResults, SourceNode.WorkFlow?.HashType ?? HashTypeEnum.XXH64, _sourceLegacychecksumCount, _destinationLegacychecksumCount);

                // Result k belongs to the k-th running transfer; a skipped item has none.
                for (int k = 0; k < results.Length && k < _runningTransfers.Count; k++)
                {
                    // A null result means that destination skipped the item.
                    if (results[k] != null)
                    {
                        _runningTransfers[k].AddProcessResult(results[k]);
                    }
                }
            }
        }

        private void TransferManager_FatalExceptionOnProcessor(object sender, int index, IProcessFailure failure)
        {
            // Matched by Index, not by list position; a failure for a transfer not in this pass is
            // dropped.
            _runningTransfers.FirstOrDefault(transfer => transfer.Index == index)?.AddProcessResult(failure, true);
        }

        #endregion
    }
}
