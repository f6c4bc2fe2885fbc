/*
 * Repairs one file that failed verification by copying it again from another source onto the path
 * that held the broken copy. A caller first calls DetermineSourceToRepairFrom to fill the one-item
 * process queue, because Execute reads that queue. Start moves the job from NEW to Waiting, and
 * Execute runs a CopyManager whose results come back through a notifying queue. Each result is
 * kept and counted into the shared verification-and-repair information, and the first result
 * decides whether the job ends FINISHED or FAILED. Pauze and Cancel stop the run through the
 * cancellation token, and a paused job can be executed again.
 */
using EventLogging.Interfaces;
using IBusinessLogic.Entities.Job; 
using IBusinessLogic.Entities.Nodes; 
using IBusinessLogic.Entities.Process; 
using IBusinessLogic.Entities.Storage;
using log4net; 
using ExecutionLogic.DataModels; 
using ExecutionLogic.Logic; 
using ExecutionLogic.Process; 
using Resources.Types; 
using System.Collections.Concurrent; 
using FenleNex.Win.SharedDependencies.Utilities.Formatting;
using FenleNex.Win.SharedDependencies.Utilities.ExtendedClasses; 

namespace ExecutionLogic.Job;

public class RepairJob : IRepairJob, IJob
{
    public string CurrentFile { get; private set; } 
    public int RepairProgress { get; private set; }
    public Guid Identifier { get; private set; }
    public JobStatus Status { get; private set; }
    public TimeSpan ElapsedTime { get; private set; }
    public TimeSpan ExpectedTimeRemaining { get; private set; }
    public SourceNode SourceNode { get; private set; }
    public DateTime CreationTime { get; private set; }
    public List<Tuple<SourceNode, string>> PossibleSources { get; private set; }
    public DestinationNode DestinationNode { get; private set; }

    private static readonly ILog _logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType); 
    public event JobExecutionEventHandler? ExecutionEvent;
    private List<IProcessResult> _processResults { get; }

    /// <summary>
    /// Guards only the status checks in Start and Execute, so of two concurrent Execute calls just
    /// one runs; Cancel and Pauze change Status without it.
    /// </summary>
    private readonly object _lock = new object();
    private VerificationAndRepairInformation _verificationAndRepairInformation;
    private System.Diagnostics.Stopwatch _stopWatch;
    private long _totalBytesToProcess;
    private Queue<IProcess> _processQueue;
    private CancellationTokenSource _tokenSource;
    private CopyManager? _copyManager;
    private NotifyingConcurrentQueue<Tuple<IProcess, IThreadProcessResult[]>>? _resultQueue;
    private FileIOParameters _fileCopyParameters;
    /// <summary>
    /// Path of the failed copy, taken from the verification failure's Source; it is both deleted
    /// and rewritten under key 0.
    /// </summary>
    private string? _destination;

    public RepairJob(ITransfer transferJob, bool originalSourceIsWriteProtected, List<Tuple<SourceNode, string>> alternativeSources, VerificationResultFailure verificationResultFailure, VerificationAndRepairInformation verificationAndRepairInformation)
    {
        CreationTime = DateTime.UtcNow;
        SourceNode = ((IJob)transferJob).SourceNode;
        DestinationNode = transferJob.DestinationNode;
        PossibleSources = alternativeSources;
        _verificationAndRepairInformation = verificationAndRepairInformation;

        Identifier = Guid.NewGuid();
        RepairProgress = 0;
        ElapsedTime = new TimeSpan();
        ExpectedTimeRemaining = new TimeSpan();
        _processResults = new List<IProcessResult>();
        Status = JobStatus.NEW;
        _stopWatch = new System.Diagnostics.Stopwatch();
        _tokenSource = new CancellationTokenSource();

        // Repairs copy with the current IO settings but without write hashing.
        _fileCopyParameters = IOLogic.GetCurrentIOParameters();
        _fileCopyParameters.UseWriteHashing = false;

        _destination = verificationResultFailure.Source;
        _totalBytesToProcess = verificationResultFailure.BytesProcessed;
    }

    /// <summary>
    /// A NEW job becomes DISCARDED, and its token is left alone because the second check no longer
    /// matches. Waiting, RUNNING or CANCELED jobs become CANCELED, stop timing and cancel the
    /// token, while PAUSED, FINISHED and FAILED jobs stay as they are. A running copy later ends as
    /// DISCARDED in ExecuteProcessQueue.
    /// </summary>
    public void Cancel(string? reason = null)
    {
        if (Status == JobStatus.NEW)
        {
            Status = JobStatus.DISCARDED;
        }

        if (Status == JobStatus.Waiting || Status == JobStatus.RUNNING || Status == JobStatus.CANCELED)
        {
            Status = JobStatus.CANCELED;
            StartStopDurationMeasurement(false);
            _tokenSource.Cancel();
        }
    }
    
    /// <summary>
    /// Returns true only for a NEW job, which becomes Waiting; any other status leaves the job
    /// unchanged.
    /// </summary>
    public bool Start()
    {
        lock (_lock)
        {
            if (Status == JobStatus.NEW)
            {
                Status = JobStatus.Waiting;
                return true;
            }
            else
            {
                return false;
            }
        }
    }

    public void Execute(object? stateInfo)
    {
        bool executing = false;
        lock (_lock)
        {
            // NEW, Waiting and PAUSED pass this check, so a job can run without Start and a paused
            // job can run again.
            if (Status != JobStatus.RUNNING && Status != JobStatus.CANCELED && Status != JobStatus.DISCARDED
                && Status != JobStatus.FINISHED && Status != JobStatus.FAILED)
            {
                Status = JobStatus.RUNNING;
                executing = true;
            }
        }

        if (executing)
        {
            // _processQueue is only created by DetermineSourceToRepairFrom, which has to run
            // before this line.
            _logger.Debug($"Executing Repair {Identifier} with {_processQueue.Count} process");
            StartStopDurationMeasurement(true);
            InvokeExecutionEvent();
            // A new token replaces one that Pauze already cancelled, so a resumed run
            // does not stop at once.
            _tokenSource = new CancellationTokenSource();
            ExecuteProcessQueue();
        }
        else
        {
            _logger.Debug($"Repair {Identifier} was already started");
        }
    }

    /// <summary>
    /// Sets PAUSED from any status and cancels the token; ExecuteProcessQueue then sees PAUSED and
    /// leaves the status as it is, with no finishing event.
    /// </summary>
    public void Pauze()
    {
        Status = JobStatus.PAUSED;
        StartStopDurationMeasurement(false);
        _tokenSource.Cancel();
        InvokeExecutionEvent();
    }

    private void ExecuteProcessQueue()
    {
        // Each run gets a new queue with the handler attached before the copy manager is built
        // around it.
        _resultQueue = new NotifyingConcurrentQueue<Tuple<IProcess, IThreadProcessResult[]>>();
        _resultQueue.ItemEnqueued += ResultQueue_ItemEnqueued;

        if (_processQueue.Count() > 0)
        {
            Dictionary<long, string> destinations = new Dictionary<long, string>();
            destinations.Add(0, _destination);

            // The single queued item is a ProcessRepair, and its file size is the number of bytes
            // to read.
            var sourceReadInformation = new SourceReadInformation(_processQueue, (_processQueue.Peek() as ProcessRepair).FileInformation.Size, SourceNode.Storage); 
            var destinationTransferInformation = new DestinationTransferInformation(destinations, _totalBytesToProcess, -1, DestinationNode.Storage, null, null); 
            _copyManager = new CopyManager(sourceReadInformation, destinationTransferInformation, _tokenSource, _fileCopyParameters, IOLogic.GetBufferSizeRules(true), ref _resultQueue);
            // The broken copy makes way for the new one, which the destination would otherwise
            // append to it.
            DestinationNode.Storage.Delete(_destination);
            _copyManager.Execute();

            // Each handler call takes at most one result, so the loop repeats until the queue is
            // empty.
            while (_resultQueue.Count > 0)
            {
                ResultQueue_ItemEnqueued(this); //this is done to process the final results of the queue that may be not processed at the end of ExecuteAsyncParallel
            }

            // Cancellation outranks any results: a paused run ends here with no status change, and
            // any other cancelled run becomes DISCARDED.
            if (_tokenSource.IsCancellationRequested)
            {
                if (Status != JobStatus.PAUSED)
                {
                    FinishrepairJob(JobStatus.DISCARDED);
                    _logger.Debug($"Canceled executing Repair {Identifier} after {_stopWatch.Elapsed.ToFormattedString()}, Status is {Status} (total size was {_totalBytesToProcess.FormatAsExplorerFileSize()})");
                }
            }
            else
            {
                // Only the first recorded result counts. A CopyFileResultSucces first gives
                // FINISHED. An empty list or a failure first gives FAILED and logs that failure's
                // message when it is a CopyFileResultFailure.
                if (_processResults.Count > 0 && _processResults[0] is CopyFileResultSucces)
                {
                    FinishrepairJob(JobStatus.FINISHED);
                    _logger.Debug($"Finished executing Repair {Identifier} in {_stopWatch.Elapsed.ToFormattedString()}, Status is {Status} (total size was {_totalBytesToProcess.FormatAsExplorerFileSize()})");
                }
                else
                {
                    FinishrepairJob(JobStatus.FAILED);
                    _logger.Debug($"Finished executing Repair {Identifier} in {_stopWatch.Elapsed.ToFormattedString()}, Status is {Status} ({(_processResults.FirstOrDefault() as CopyFileResultFailure)?.Message})");
                }
            }
        }
        else
        {
            // The file stays unrepaired, which the verification waits for before its final state.
            _verificationAndRepairInformation.AddRepairFailure();
            FinishrepairJob(JobStatus.FAILED);
            _logger.Debug($"Finished executing Repair {Identifier} in {_stopWatch.Elapsed.ToFormattedString()}, Status is {Status} (no source to repair from found)");
        }
    }

    /// <summary>
    /// The final state is written only once both verification and repair report finished, for
    /// example the text FINISHED; Status changes before the event so listeners see the new value.
    /// </summary>
    private void FinishrepairJob(JobStatus status)
    {
        StartStopDurationMeasurement(false);

        if (_verificationAndRepairInformation.VerificationFinished && _verificationAndRepairInformation.RepairFinished)
        {
            _verificationAndRepairInformation.FinalState = status.ToString();
        }

        Status = status;
        InvokeExecutionEvent();
    }

    #region Helper functions
    /// <summary>
    /// Takes one result off the queue, converts it through IOLogic and keeps only the first
    /// converted result of that item; a null or empty conversion is dropped.
    /// </summary>
    private void ResultQueue_ItemEnqueued(object? sender)
    {
        if (_resultQueue.TryDequeue(out Tuple<IProcess, IThreadProcessResult[]>? process))
        {
            var processResults = IOLogic.ProcessRepairProcessResult(process); 
            if (processResults != null && processResults.Length > 0)
            {
                _processResults.Add(processResults[0]);
                AddResultToVerificationAndRepairInformation(processResults[0]); 
            }
        }
    }

    private void StartStopDurationMeasurement(bool start)
    {
        if (start)
        {
            _stopWatch.Start();
        }
        else
        {
            _stopWatch.Stop();
        }
    }

    private void InvokeExecutionEvent()
    {
        ExecutionEvent?.Invoke(this, new JobExecutionEventArgs());
    }

    /// <summary>
    /// Both failure types count as a repair failure; any other result type is not counted.
    /// </summary>
    private void AddResultToVerificationAndRepairInformation(IProcessResult processResult)
    {
        if (processResult is CopyFileResultSucces)
        {
            _verificationAndRepairInformation.AddRepairedFile();
        }
        else if (processResult is CopyFileResultFailure)
        {
            _verificationAndRepairInformation.AddRepairFailure();
        }
        else if (processResult is RepairResultFailure)
        {
            _verificationAndRepairInformation.AddRepairFailure();
        }
    }

    /// <summary>
    /// Takes the first possible source whose storage is connected and that still holds the file:
    /// the file is queued (as item 0, the key of the write-back path) to be copied back.
    /// </summary>
    public void DetermineSourceToRepairFrom(List<IStorage> connectedStorage)
    {
        // The queue is rebuilt on each call; when no candidate qualifies it stays empty, and
        // ExecuteProcessQueue then records a failure.
        _processQueue = new Queue<IProcess>();
        foreach (var (possibleSource, file) in PossibleSources)
        {
            // A candidate needs its storage among the connected ones, matched by Identifier, and
            // the file present on that storage.
            if (connectedStorage.Any(storage => storage.Identifier == possibleSource.Storage.Identifier) && possibleSource.Storage.IsFile(file))
            {
                // SourceNode now points at the chosen candidate, so ExecuteProcessQueue reads from
                // its storage.
                SourceNode = possibleSource;
                _processQueue.Enqueue(new ProcessRepair(0, file, false, possibleSource.Storage.GetFileInformation));
                // The first match wins, so the order of PossibleSources sets the priority.
                return;
            }
        }
    }

    /// <summary>
    /// Always empty for a repair job.
    /// </summary>
    public string GetErrorDescription()
    {
        return string.Empty;
    }
    #endregion
}
