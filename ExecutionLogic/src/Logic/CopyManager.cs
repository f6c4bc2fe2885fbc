/*
 * Copies the queued steps of one source to any number of destinations with one thread per
 * processor, all tied to one process synchronization and several block synchronizations. For each
 * dequeued process the manager publishes the step, bumps the process index to wake every thread,
 * and then waits until all counted threads have reported. After that it copies the result slots
 * out and enqueues them. The source reader fills the copy blocks. The destination processors and
 * the source hash processors take every copy block. Each destination fills its own verification
 * blocks for its read-back hash processors. A null process, published last, tells every thread to
 * stop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using ExecutionLogic.DataModels;
using ExecutionLogic.Process;
using IBusinessLogic.Entities.BufferSize;
using IBusinessLogic.Entities.Process;
using IBusinessLogic.Entities.Storage;
using log4net;
using Resources.Types;
using FenleNex.Win.SharedDependencies.StorageBrowser.FileSystemInfo;
using FenleNex.Win.SharedDependencies.Utilities.ExtendedClasses;

namespace ExecutionLogic.Logic
{
    /// <summary>
    /// Copies the queued files and folders of one source to one or more destinations in a single
    /// pass over the source. Per process it hands the step to its threads and enqueues their
    /// results, laid out per side as [file operation, stream hash, re-read file, re-read hash] plus
    /// the legacy hashes: first the source, then each destination.
    /// - the source processor reads the file into the copy block synchronization and, with
    ///   checkpoint, once more into the source verification block synchronization;
    /// - each destination processor writes the copy blocks and reads the written file back into its
    ///   own verification block synchronization;
    /// - hash processors digest the source read, the source re-read and each read-back.
    /// </summary>
    public class CopyManager : ITransferManager
    {
        protected static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Slots per side: 0 file operation, 1 stream hash, 2 re-read file, 3 re-read hash. Legacy
        /// hashes follow from slot 4 of that side.
        /// </summary>
        private const int _sourceSlots = 4;
        private const int _destinationSlots = 4;

        private readonly SourceReadInformation _sourceReadInformation;
        private readonly List<DestinationTransferInformation> _destinationTransferInformation;
        private readonly CancellationTokenSource _cancelTokenSource;
        private readonly FileIOParameters _fileCopyParameters;
        private readonly BufferSizeRules _bufferSizeRules;
        /// <summary>
        /// Receives one tuple per processed step, pairing the process with a copy of all its result
        /// slots.
        /// </summary>
        private readonly NotifyingConcurrentQueue<Tuple<IProcess, IThreadProcessResult[]>> _resultQueue;
        private readonly bool _sourceCheckpoint;

        /// <summary>
        /// Shared with every thread. It carries the current process, the step counter that wakes
        /// the threads, the result slots and the per-step consumer count.
        /// </summary>
        private ThreadProcessSynchronization _processSynchronization;
        /// <summary>
        /// Carries the source file's blocks to each destination writer and to the source stream and
        /// legacy hash processors.
        /// </summary>
        private ThreadBlockSynchronization _copySynchronization;
        private ThreadBlockSynchronization _sourceVerificationSynchronization;
        private ThreadBlockSynchronization[] _destinationVerificationSynchronizations;
        /// <summary>
        /// One linked source per destination. Cancelling one of them stops only that destination's
        /// threads, while cancelling the shared source stops them all.
        /// </summary>
        private CancellationTokenSource[] _destinationTokenSources;
        private readonly List<IThreadProcessor> _threadProcessors = new List<IThreadProcessor>();
        private bool _fatalExceptionOrCanceled;

        public event FatalExceptionOnProcessorEventHandler FatalExceptionOnProcessor;

        public CopyManager(
            SourceReadInformation sourceReadInformation,
            DestinationTransferInformation destinationTransferInformation,
            CancellationTokenSource cancelTokenSource,
            FileIOParameters fileCopyParameters,
            BufferSizeRules bufferSizeRules,
            ref NotifyingConcurrentQueue<Tuple<IProcess, IThreadProcessResult[]>> resultQueue)
            : this(sourceReadInformation, new List<DestinationTransferInformation> { destinationTransferInformation }, cancelTokenSource, fileCopyParameters, bufferSizeRules, ref resultQueue)
        {
        }

        /// <summary>
        /// Without sourceCheckpoint the source is read once, and its re-read slots stay empty.
        /// </summary>
        public CopyManager(
            SourceReadInformation sourceReadInformation,
            List<DestinationTransferInformation> destinationTransferInformation,
            CancellationTokenSource cancelTokenSource,
            FileIOParameters fileCopyParameters,
            BufferSizeRules bufferSizeRules,
            ref NotifyingConcurrentQueue<Tuple<IProcess, IThreadProcessResult[]>> resultQueue,
            bool sourceCheckpoint = true)
        {
            _sourceReadInformation = sourceReadInformation;
            _destinationTransferInformation = destinationTransferInformation;
            _cancelTokenSource = cancelTokenSource;
            _fileCopyParameters = fileCopyParameters;
            _bufferSizeRules = bufferSizeRules;
            _resultQueue = resultQueue;
            _sourceCheckpoint = sourceCheckpoint;

            CreateIThreadProcessors();
        }

        private int SourceLegacyChecksumCount => _sourceReadInformation.LegacyChecksums?.Count ?? 0;

        private int DestinationLegacyChecksumCount(DestinationTransferInformation destination) => destination.LegacyChecksums?.Count ?? 0;

        private void CreateIThreadProcessors()
        {
            var destinationCount = _destinationTransferInformation.Count;
            // Slot layout example: one source legacy hash and two destinations without legacy
            // hashes give sourceOffset 5 and destinationOffset 4. That makes 13 result slots, with
            // destination 0 at slots 5 to 8 and destination 1 at slots 9 to 12. Every destination
            // uses the stride taken from the first destination's legacy count.
            var sourceOffset = _sourceSlots + SourceLegacyChecksumCount;
            var destinationOffset = _destinationSlots + (destinationCount > 0 ? DestinationLegacyChecksumCount(_destinationTransferInformation[0]) : 0);
            var resultCount = sourceOffset + destinationCount * destinationOffset;
            // Only tape storage is left without read-back hashing. A destination with null storage
            // still counts as read back.
            var readBack = _destinationTransferInformation.Select(destination => destination.Storage?.StorageType != StorageType.Tape).ToArray();

            // Every thread but a plain read producer counts itself in per step: the checkpoint
            // source processor once, each destination processor twice (write and read-back).
            var consumerCount = (_sourceCheckpoint ? 2 : 0) + 1 + SourceLegacyChecksumCount + 2 * destinationCount
                + Enumerable.Range(0, destinationCount).Where(k => readBack[k]).Sum(k => 1 + DestinationLegacyChecksumCount(_destinationTransferInformation[k]));

            // Example: with a checkpoint source, one source legacy hash and two read-back
            // destinations without legacy hashes, the consumer count is 2 + 1 + 1 + 4 + 2 = 10.
            // That comes from eight threads, because each destination processor counts twice.
            _processSynchronization = new ThreadProcessSynchronization(resultCount, consumerCount);
            // The first count equals the threads that take each copy block: every destination
            // processor, the stream hash processor and each source legacy hash processor.
            _copySynchronization = new ThreadBlockSynchronization(destinationCount + 1 + SourceLegacyChecksumCount, destinationCount, _fileCopyParameters.BufferSize);
            // Only the re-read hash processor takes these blocks, and it exists only with a
            // checkpoint source.
            _sourceVerificationSynchronization = new ThreadBlockSynchronization(1, 0, _fileCopyParameters.BufferSize);
            _destinationVerificationSynchronizations = new ThreadBlockSynchronization[destinationCount];
            _destinationTokenSources = new CancellationTokenSource[destinationCount];

            var token = _cancelTokenSource.Token;
            var dynamicBufferSize = _fileCopyParameters.UseDynamicBufferSize;

            if (_sourceCheckpoint)
            {
                // The checkpoint source reads each file into the copy blocks and then once more
                // into the source verification blocks.
                _threadProcessors.Add(new CheckpointSourceProcessor(0, "Copy SourceProcessor", _sourceReadInformation, _sourceReadInformation.ReadProgress,
                    ref _processSynchronization, ref _copySynchronization, ref _sourceVerificationSynchronization, token, _fileCopyParameters));
                // Digests the source re-read into slot 3. Files whose hash is already known and
                // unmodified are skipped here, matching the source processor.
                _threadProcessors.Add(new HashProcessor(3, "Copy Source ReadHashProcessor", ref _processSynchronization, ref _sourceVerificationSynchronization,
                    token, _fileCopyParameters.HashType, dynamicBufferSize, true));
            }
            else
            {
                // Without a checkpoint a plain reader feeds the copy blocks once. Slots 2 and 3
                // stay empty, and this reader is not part of the consumer count.
                _threadProcessors.Add(new ReadProcessor(0, "Copy ReadProcessor", _sourceReadInformation, false, _sourceReadInformation.ReadProgress,
                    ref _processSynchronization, ref _copySynchronization, token, _fileCopyParameters));
            }

            // Digests the copy blocks into slot 1, the same bytes the destinations write.
            _threadProcessors.Add(new HashProcessor(1, "Copy Source HashProcessor", ref _processSynchronization, ref _copySynchronization,
                token, _fileCopyParameters.HashType, dynamicBufferSize, false));
            for (int b = 0; b < SourceLegacyChecksumCount; b++)
            {
                _threadProcessors.Add(new HashProcessor(_sourceSlots + b, "Copy Source LegacyHashProcessor", ref _processSynchronization, ref _copySynchronization,
                    token, _sourceReadInformation.LegacyChecksums[b], dynamicBufferSize, false));
            }

            for (int k = 0; k < destinationCount; k++)
            {
                var destination = _destinationTransferInformation[k];
                var firstSlot = sourceOffset + k * destinationOffset;
                // Consumers are the read-back hash processor plus one per legacy checksum of this
                // destination.
                var verificationSynchronization = new ThreadBlockSynchronization(1 + DestinationLegacyChecksumCount(destination), 0, _fileCopyParameters.BufferSize);
                _destinationVerificationSynchronizations[k] = verificationSynchronization;
                _destinationTokenSources[k] = CancellationTokenSource.CreateLinkedTokenSource(token);
                var destinationToken = _destinationTokenSources[k].Token;

                var destinationProcessor = new CheckpointDestinationProcessor(firstSlot, destination.Index, $"Copy DestinationProcessor {k}", destination,
                    ref _processSynchronization, ref _copySynchronization, ref verificationSynchronization, destinationToken, _fileCopyParameters);
                // The loop variable of a for statement is shared across iterations, so the handler
                // captures a copy. Otherwise every handler would see destinationCount.
                var destinationIndex = k;
                destinationProcessor.FatalExceptionOccured += (sender, index, fileInformation, failure) => OnFatalExceptionOnDestination(destinationIndex, fileInformation, failure);
                _threadProcessors.Add(destinationProcessor);

                if (readBack[k])
                {
                    _threadProcessors.Add(new HashProcessor(firstSlot + 3, $"Copy Destination {k} ReadHashProcessor", ref _processSynchronization, ref verificationSynchronization,
                        destinationToken, _fileCopyParameters.HashType, dynamicBufferSize, false));
                    for (int b = 0; b < DestinationLegacyChecksumCount(destination); b++)
                    {
                        _threadProcessors.Add(new HashProcessor(firstSlot + _destinationSlots + b, $"Copy Destination {k} LegacyHashProcessor", ref _processSynchronization, ref verificationSynchronization,
                            destinationToken, destination.LegacyChecksums[b], dynamicBufferSize, false));
                    }
                }
            }
        }

        /// <summary>
        /// With an empty queue no thread is started.
        /// </summary>
        public void Execute()
        {
            if (_sourceReadInformation.ProcessQueue.Count == 0)
            {
                return;
            }

            // One background thread per processor. An exception ends only that thread and is
            // logged, and it never reaches the caller.
            var threads = _threadProcessors.Select(processor => new Thread(() =>
            {
                try
                {
                    processor.Execute();
                }
                catch (Exception exception)
                {
                    _logger.Error($"{processor.Name} stopped: {exception.Message}");
                }
            })
            {
                IsBackground = true,
                Name = processor.Name
            }).ToList();

            threads.ForEach(thread => thread.Start());

            try
            {
                ProcessIndexedItems();
            }
            finally
            {
                _logger.Debug("Copy Manager exited");
                // Joins every thread after the final null step has asked them to stop, so Execute
                // returns only after all processors have ended.
                threads.ForEach(thread => thread.Join());
            }
        }

        /// <summary>
        /// Stops one destination; the others go on. The whole copy is stopped through the shared
        /// token source.
        /// </summary>
        public void Cancel(int index)
        {
            var position = _destinationTransferInformation.FindIndex(destination => destination.Index == index);
            if (position >= 0)
            {
                _destinationTokenSources[position].Cancel();
            }

            KickSynchronization();
        }

        /// <summary>
        /// Pulses every synchronization so that any thread blocked in a wait rechecks its
        /// cancellation or producer state.
        /// </summary>
        public void KickSynchronization()
        {
            foreach (var synchronization in new object[] { _processSynchronization, _copySynchronization, _sourceVerificationSynchronization }.Concat(_destinationVerificationSynchronizations))
            {
                lock (synchronization)
                {
                    Monitor.PulseAll(synchronization);
                }
            }
        }

        /// <summary>
        /// Handles one process at a time. Publishing a step and collecting its results always
        /// happen in that order, and the next step is published only once all threads have
        /// reported.
        /// </summary>
        private void ProcessIndexedItems()
        {
            while (_sourceReadInformation.ProcessQueue.Count > 0 && !_fatalExceptionOrCanceled)
            {
                var process = _sourceReadInformation.ProcessQueue.Dequeue();

                ResetThreads(process);
                var results = GetResultsFromThreads();

                _resultQueue.Enqueue(new Tuple<IProcess, IThreadProcessResult[]>(process, results));

                // The copy ends when the source can no longer be read, when it is cancelled, or
                // when no destination is left to write to.
                _fatalExceptionOrCanceled = _processSynchronization.FatalExceptionOnProducer
                    || _cancelTokenSource.IsCancellationRequested
                    || _copySynchronization.FatalExceptionOnCriticalConsumerCount >= _destinationTransferInformation.Count;
            }

            // The null step sets FinishedProcessing and bumps the step counter, so threads waiting
            // for a new step wake and leave their loops.
            ResetThreads(null);
        }

        /// <summary>
        /// All resets happen while the process lock is held, before the step counter changes. A
        /// thread woken for the new step therefore never sees the old results or block state.
        /// </summary>
        private void ResetThreads(IProcess process)
        {
            lock (_processSynchronization)
            {
                _processSynchronization.Process = process;
                Array.Clear(_processSynchronization.ThreadProcessResults, 0, _processSynchronization.ThreadProcessResults.Length);
                _processSynchronization.ResetProcessedCount();
                _processSynchronization.FinishedProcessing = process == null;

                // -1 stands for "no process", passed to the block resets for the final null step.
                var optimalBufferSize = process == null ? -1 : IOLogic.GetOptimalBufferSize(process, _bufferSizeRules);
                foreach (var blockSynchronization in new[] { _copySynchronization, _sourceVerificationSynchronization }.Concat(_destinationVerificationSynchronizations))
                {
                    lock (blockSynchronization)
                    {
                        blockSynchronization.ResetState(_fileCopyParameters.BufferSize, optimalBufferSize);
                    }
                }

                // Threads wait for ProcessIndex to differ from the step they last handled, so this
                // increment and the pulse start the new step.
                _processSynchronization.ProcessIndex++;
                Monitor.PulseAll(_processSynchronization);
            }
        }

        private IThreadProcessResult[] GetResultsFromThreads()
        {
            // A fresh array, so later clearing of the shared slots for the next step does not
            // touch the results already enqueued.
            var results = new IThreadProcessResult[_processSynchronization.ThreadProcessResults.Length];
            lock (_processSynchronization)
            {
                while (!_processSynchronization.ProcessedByAllThreads)
                {
                    // A cancelled thread may be waiting on a block synchronization that nobody
                    // pulses any more; it is woken until it has seen the cancellation.
                    if (!Monitor.Wait(_processSynchronization, 100) && (_cancelTokenSource.IsCancellationRequested || _destinationTokenSources.Any(source => source.IsCancellationRequested)))
                    {
                        // The process lock is released while pulsing the other synchronizations.
                        // It is retaken in finally because the wait loop and Monitor.Wait need it
                        // held.
                        Monitor.Exit(_processSynchronization);
                        try
                        {
                            KickSynchronization();
                        }
                        finally
                        {
                            Monitor.Enter(_processSynchronization);
                        }
                    }
                }

                Array.Copy(_processSynchronization.ThreadProcessResults, results, results.Length);
            }

            return results;
        }

        /// <summary>
        /// Turns a destination's fatal write failure into a copy file failure. It reports it under
        /// that destination's Index rather than its list position.
        /// </summary>
        private void OnFatalExceptionOnDestination(int position, IFileInformation fileInformation, FileProcessFailure failure)
        {
            var reason = IOLogic.GetFailureReasonByException(failure.Exception, false, out var message, out var errorNumber, failure.Target);
            FatalExceptionOnProcessor?.Invoke(this, _destinationTransferInformation[position].Index,
                new CopyFileResultFailure(fileInformation, failure.Target, failure.BytesProcessed, reason, false, message, errorNumber));
        }
    }
}
