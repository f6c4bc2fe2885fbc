/*
 * Runs file verification over a queue of processes. The constructor creates a read processor and a
 * hash processor that share one ThreadProcessSynchronization and one ThreadBlockSynchronization.
 * Execute starts three thread-pool work items (the reader, the hasher and a dispatch loop) and
 * blocks until all three finish. The dispatch loop takes each ProcessVerify from the queue and
 * publishes it through ResetVerificationThreads. It then waits on the process synchronization
 * until the processors report, and pushes the process with a copy of the results onto the UI
 * result queue. A final reset with a null process sets FinishedProcessing, so the processors can
 * leave.
 */
using System.Reflection;
using ExecutionLogic.DataModels;
using ExecutionLogic.Process;
using IBusinessLogic.Entities.BufferSize;
using IBusinessLogic.Entities.Process;
using IBusinessLogic.Entities.Progress;
using log4net;
using FenleNex.Win.SharedDependencies.Utilities.ExtendedClasses;

namespace ExecutionLogic.Logic;

/// <summary>
///     Drives file verification: a read processor and a hash processor run on separate threads
///     while the queued verification processes are handed to them one by one.
/// </summary>
public class VerificationManager
{
    protected static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod()!.DeclaringType);

    /// <summary>
    /// This is the same queue object as sourceReadInformation.ProcessQueue. The dispatch loop
    /// dequeues from it and re-enqueues cancelled items at the tail.
    /// </summary>
    public Queue<IProcess> ProcessQueue;

    private ThreadBlockSynchronization BlockSynchronization;

    private readonly BufferSizeRules BufferSizeRules;
    private readonly byte[] ReadBuffer;
    private readonly CancellationTokenSource ReadCancelTokenSource;
    private readonly IProgress<ByteProgress> Progress;
    private readonly bool SkipOverMissingOrModifiedFiles;
    /// <summary>
    /// Each entry pairs a process with its own copy of the results array, so a later reset of the
    /// shared results does not alter an enqueued entry.
    /// </summary>
    private readonly NotifyingConcurrentQueue<Tuple<IProcess, IThreadProcessResult[]>> uiResultQueue;
    private readonly IProgress<ByteProgress>? VerificationProgress;
    private ThreadProcessSynchronization ProcessSynchronization;
    private readonly FileIOParameters _fileVerificationParameters;
    private ManualResetEvent[] _waitHandles;
    /// <summary>
    /// Copied from FatalExceptionOnProducer after each item. Once it is true, the dispatch loop
    /// tears down both synchronization objects and stops.
    /// </summary>
    private bool _fatalExceptionOrCanceled;
    private HashProcessor? HashProcessor;
    private IThreadProcessResult[]? ResultArray;
    private ReadProcessor? ReadProcessor;
    private long totalBytesRead;
    /// <summary>
    /// Running sum of ExpectedFileSize over dispatched files, reported as verification progress.
    /// </summary>
    private long totalBytesVefified;

    public VerificationManager(bool skipOverMissingOrModifiedFiles,
        SourceReadInformation sourceReadInformation,
        CancellationTokenSource cancelTokenSource,
        FileIOParameters fileVerificationParameters,
        BufferSizeRules bufferSizeRules,
        ref NotifyingConcurrentQueue<Tuple<IProcess, IThreadProcessResult[]>> resultQueue,
        IProgress<ByteProgress>? verificationProgress = null)
    {
        SkipOverMissingOrModifiedFiles = skipOverMissingOrModifiedFiles;
        ReadBuffer = new byte[fileVerificationParameters.BufferSize];
        ProcessQueue = sourceReadInformation.ProcessQueue;

        ReadCancelTokenSource = cancelTokenSource;
        _fileVerificationParameters = fileVerificationParameters;
        BufferSizeRules = bufferSizeRules;
        uiResultQueue = resultQueue;

        Progress = sourceReadInformation.ReadProgress;
        VerificationProgress = verificationProgress;

        // This must run in the constructor. KickSynchronization and Execute lock on and use these
        // objects, and locking on a null reference throws.
        CreateIThreadProcessors(sourceReadInformation);
    }

    /// <summary>
    /// Wakes every thread waiting on either synchronization object, so each one re-evaluates its
    /// wait condition against the current state.
    /// </summary>
    public void KickSynchronization()
    {
        lock (ProcessSynchronization)
        {
            Monitor.PulseAll(ProcessSynchronization);
        }

        lock (BlockSynchronization)
        {
            Monitor.PulseAll(BlockSynchronization);
        }
    }

    private void CreateIThreadProcessors(SourceReadInformation sourceReadInformation)
    {
        // Both processors receive these same instances by ref, so state the manager changes under
        // lock is visible to both.
        ProcessSynchronization = new ThreadProcessSynchronization(2, 1);
        BlockSynchronization = new ThreadBlockSynchronization(1, 0, _fileVerificationParameters.BufferSize);
        ReadProcessor = new ReadProcessor(0,
            "Verification ReadProcessor",
            sourceReadInformation,
            true,
            sourceReadInformation.ReadProgress,
            ref ProcessSynchronization,
            ref BlockSynchronization,
            ReadCancelTokenSource.Token,
            _fileVerificationParameters);
        HashProcessor = new HashProcessor(1,
            "Verification HashProcessor",
            ref ProcessSynchronization,
            ref BlockSynchronization,
            ReadCancelTokenSource.Token,
            _fileVerificationParameters.HashType,
            _fileVerificationParameters.BufferSize == 0,
            false);
        // Slot 0 belongs to the dispatch loop, slot 1 to the reader and slot 2 to the hasher.
        // Execute fills them in.
        _waitHandles = new ManualResetEvent[3];
    }

    public void Execute()
    {
        // With an empty queue no work item starts and the method returns at once.
        if (ProcessQueue.Count > 0)
        {
            _waitHandles[1] = new ManualResetEvent(false);
            _waitHandles[1].Reset();
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    ReadProcessor!.Execute();
                }
                finally
                {
                    // Set in finally so WaitAll still returns if the processor throws.
                    _waitHandles[1].Set();
                }
            });

            _waitHandles[2] = new ManualResetEvent(false);
            _waitHandles[2].Reset();
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    HashProcessor!.Execute();
                }
                finally
                {
                    _waitHandles[2].Set();
                }
            });

            _waitHandles[0] = new ManualResetEvent(false);
            _waitHandles[0].Reset();
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    ProcessIndexedItems();
                }
                finally
                {
                    _logger.Debug("FastLane Manager exited");
                    _waitHandles[0].Set();
                }
            });

            WaitHandle[] waitHandles = _waitHandles;
            // Blocks the caller until the reader, the hasher and the dispatch loop have all
            // signalled.
            WaitHandle.WaitAll(waitHandles);
        }
    }

    private void ReportVerificationProgress(long bytes)
    {
        totalBytesVefified += bytes;
        // Reports the cumulative total with the other two values at zero. For example, files of
        // 100 and 250 bytes report 100 and then 350.
        VerificationProgress?.Report(new ByteProgress(totalBytesVefified, 0, 0));
    }

    private void ProcessIndexedItems()
    {
        // The loop ends when the queue is empty, a fatal error or cancellation was seen, or no
        // block consumers remain active.
        while (ProcessQueue.Count > 0 && !_fatalExceptionOrCanceled && BlockSynchronization.ConsumersActive)
        {
            IProcess process = ProcessQueue.Dequeue();
            if (process is ProcessVerify processVerify)
            {
                // File information is filled in before the existence and modification check reads
                // it.
                IOLogic.AddFileInformationToProcessVerify(processVerify);

                // With skipping disabled, every verify process is dispatched. With it enabled, a
                // missing or modified file is dropped without any result being enqueued.
                if (!SkipOverMissingOrModifiedFiles || IOLogic.FileExistsAndNotModified(processVerify))
                {
                    ResetVerificationThreads(process);
                    // Blocks until every thread has processed this item.
                    ResultArray = GetResultsFromVerificationThreads();

                    uiResultQueue.Enqueue(new Tuple<IProcess, IThreadProcessResult[]>(ProcessSynchronization.Process, ResultArray));
                    // Progress advances by the expected size, not by the bytes actually read.
                    ReportVerificationProgress(processVerify.ExpectedFileSize);

                    // A cancelled item goes back to the tail for another attempt.
                    if (ResultArray[0] is FileProcessFailure { Exception: OperationCanceledException })
                    {
                        ProcessQueue.Enqueue(process);
                    }
                }
            }

            // A producer failure on either object terminates it, which wakes and releases the
            // threads waiting on it.
            if (BlockSynchronization.ProducerFailed)
                TerminateBlockSynchronization(BlockSynchronization);
            if (ProcessSynchronization.FatalExceptionOnProducer)
                TerminateProcessSynchronization(ProcessSynchronization);
            if (_fatalExceptionOrCanceled)
            {
                TerminateProcessSynchronization(ProcessSynchronization);
                TerminateBlockSynchronization(BlockSynchronization);
            }
        }

        // A null process sets FinishedProcessing and pulses, letting the processors exit so their
        // wait handles are set.
        ResetVerificationThreads(null);
    }

    private void TerminateProcessSynchronization(ThreadProcessSynchronization processSynchronization)
    {
        lock (processSynchronization)
        {
            // Clears any partial results before marking processing finished and waking the
            // waiters.
            Array.Clear(processSynchronization.ThreadProcessResults, 0, processSynchronization.ThreadProcessResults.Length);
            processSynchronization.FinishedProcessing = true;
            Monitor.PulseAll(processSynchronization);
        }
    }

    private void TerminateBlockSynchronization(ThreadBlockSynchronization blockSynchronization)
    {
        lock (blockSynchronization)
        {
            blockSynchronization.ProducerFailed = true;
            // Marks the producer failed and empties the overlap count. It passes the manager's
            // fatal flag on to the block synchronization.
            blockSynchronization.BytesInOverlapBuffer = 0;
            blockSynchronization.FatalExceptionOnProducer = _fatalExceptionOrCanceled;
            Monitor.PulseAll(blockSynchronization);
        }
    }

    /// <summary>
    /// Publishes one item under the process lock in this order: set the process, clear the results,
    /// reset the count, reset the block state, increment ProcessIndex, and then pulse the waiters.
    /// </summary>
    private void ResetVerificationThreads(IProcess? process)
    {
        lock (ProcessSynchronization)
        {
            try
            {
                ProcessSynchronization.Process = process;

                // The buffer size is chosen from BufferSizeRules for this process; the final reset
                // passes null.
                int BufferSize = IOLogic.GetOptimalBufferSize(process, BufferSizeRules);

                Array.Clear(ProcessSynchronization.ThreadProcessResults, 0, ProcessSynchronization.ThreadProcessResults.Length);
                ProcessSynchronization.ResetProcessedCount();
                ProcessSynchronization.FinishedProcessing = process == null;
                // The locks are taken in the order process synchronization, then block
                // synchronization.
                lock (BlockSynchronization)
                {
                    BlockSynchronization.ResetState(_fileVerificationParameters.BufferSize,
                        BufferSize);
                }

                // Incremented before PulseAll, so each published item has a new index when the
                // waiters wake.
                ProcessSynchronization.ProcessIndex++;
                Monitor.PulseAll(ProcessSynchronization);
            }
            catch
            {
                // the processors are signalled again on the next reset
            }
        }
    }

    private IThreadProcessResult[] GetResultsFromVerificationThreads()
    {
        // Results are copied into a new array because the shared array is cleared on the next
        // reset.
        IThreadProcessResult[] results = new IThreadProcessResult[ProcessSynchronization.ThreadProcessResults.Length];
        lock (ProcessSynchronization)
        {
            try
            {
                // Waiting in a loop rechecks the condition after every pulse, including pulses
                // that arrive before all threads are done.
                while (!ProcessSynchronization.ProcessedByAllThreads)
                    Monitor.Wait(ProcessSynchronization);

                _fatalExceptionOrCanceled = ProcessSynchronization.FatalExceptionOnProducer;
                Array.Copy(ProcessSynchronization.ThreadProcessResults, results, ProcessSynchronization.ThreadProcessResults.Length);
            }
            catch
            {
                // the results gathered so far are returned
            }
        }

        return results;
    }
}
