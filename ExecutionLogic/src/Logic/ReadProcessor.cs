/*
 * Runs as the single producer of a copy or verification step. For each process handed out through
 * the process synchronization, it reads the file in buffer-sized blocks and publishes each block
 * into the shared block synchronization, waiting each time until every consumer has taken the
 * previous block. Execute waits on ProcessIndex for the next process, stores a result in its own
 * slot, then marks the producer as done so the manager can move on. Reading stops early once every
 * critical consumer has failed, and a failure or cancellation marks the producer as failed in both
 * synchronization objects so consumers stop waiting.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using ExecutionLogic.DataModels;
using ExecutionLogic.Process;
using IBusinessLogic.Entities.Process;
using IBusinessLogic.Entities.Progress;
using log4net;
using Resources.Types;
using FenleNex.Win.SharedDependencies.StorageBrowser.FileSystemInfo;
using FenleNex.Win.SharedDependencies.Utilities.FileSystem;

namespace ExecutionLogic.Logic
{
    /// <summary>
    /// The producer of a manager: reads each file of the current process step once and pushes its
    /// blocks into the block synchronization for the consumers.
    /// </summary>
    public class ReadProcessor : IThreadProcessor
    {
        protected static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Checked in the wait loop of each block hand-off; a cancellation there surfaces as
        /// OperationCanceledException in ReadSingleFile.
        /// </summary>
        public CancellationToken _cancelToken;

        /// <summary>
        /// Runs only while this thread has a process to work on; it is stopped while waiting for
        /// the next one, so the elapsed time in progress reports leaves out idle waits.
        /// </summary>
        private Stopwatch _stopWatch;
        private IProgress<ByteProgress> _readProgress;
        private FileIOParameters _fileReadParameters;
        private ThreadProcessSynchronization _processSynchronization;
        private ThreadBlockSynchronization _blockSynchronization;

        /// <summary>
        /// Holds one block read from the file; its length is the read size, and it is replaced per
        /// file by the overlap buffer's length when dynamic buffer size is on.
        /// </summary>
        private byte[] _readBuffer;
        private long _totalBytesRead;
        /// <summary>
        /// Bytes between two throttled progress reports; CalculateProgressUpdateStep sets it from
        /// the total.
        /// </summary>
        private long _progressUpdateStep;
        private long _bytesProcessedAfterUpdate;
        private bool _fatalExceptionOrCanceled;
        /// <summary>
        /// A verification read uses plain read options; a copy read uses the configured ones.
        /// </summary>
        private bool _verification;
        private bool _sourceIsWriteProtected;
        private string _shortFileName;

        public int ResultIndex { get; private set; }

        public string Name { get; private set; }

        public ReadProcessor(
            int resultIndex,
            string name,
            SourceReadInformation readInformation,
            bool verification,
            IProgress<ByteProgress> readProgress,
            ref ThreadProcessSynchronization processSynchronization,
            ref ThreadBlockSynchronization blockSynchronization,
            CancellationToken cancelToken,
            FileIOParameters fileReadParameters)
        {
            ResultIndex = resultIndex;
            Name = name;
            _verification = verification;
            _readProgress = readProgress;
            // A storage without the write-protected flag, or no storage at all, counts as not
            // write-protected.
            _sourceIsWriteProtected = readInformation.Storage?.WriteProtected ?? false;
            _processSynchronization = processSynchronization;
            _blockSynchronization = blockSynchronization;
            _cancelToken = cancelToken;
            _fileReadParameters = fileReadParameters;
            _readBuffer = new byte[_fileReadParameters.BufferSize];

            _stopWatch = new Stopwatch();
            CalculateProgressUpdateStep(readInformation.TotalBytesToProcess);
        }

        public void Execute()
        {
            // Counts the processes this thread has taken and is compared to ProcessIndex. Example:
            // after the first process both are 1, so the thread waits until the manager raises
            // ProcessIndex to 2.
            var processIndex = 0;

            while (!_processSynchronization.FinishedProcessing && !_fatalExceptionOrCanceled)
            {
                lock (_processSynchronization)
                {
                    _stopWatch.Stop();
                    while (_processSynchronization.ProcessIndex == processIndex)
                    {
                        // Wait releases the lock until a pulse arrives; the loop re-checks the
                        // index so a pulse that did not publish a new process does not start the
                        // same work again.
                        Monitor.Wait(_processSynchronization);
                    }

                    processIndex++;
                    _stopWatch.Start();
                }

                var process = _processSynchronization.Process;
                if (process is ProcessFolder folderProcess)
                {
                    // A folder needs no reading, so the producer only records it as succeeded,
                    // with the folder's source path.
                    _processSynchronization.ThreadProcessResults[ResultIndex] = new FolderProcessSucces
                    {
                        Target = folderProcess.DirectoryInformation.FullPath
                    };
                }
                else if (process is ProcessFile || process is ProcessVerify)
                {
                    _processSynchronization.ThreadProcessResults[ResultIndex] = ReadSingleFile(process);
                }

                lock (_processSynchronization)
                {
                    // The producer is not one of the counted consumers.
                    _processSynchronization.ProcessedByProducer = true;
                    // Wakes the manager and any other waiter on this object so the completion of
                    // the step can be checked.
                    Monitor.PulseAll(_processSynchronization);
                }
            }
        }

        private IThreadProcessResult ReadSingleFile(IProcess process)
        {
            IThreadProcessResult returnResult = null;
            FileStream fileStreamRead = null;
            var totalRead = 0L;
            // A verify process names the file directly; otherwise this is a ProcessFile, because
            // Execute calls this method only for those two types.
            var fileName = process is ProcessVerify processVerify ? processVerify.FileName : (process as ProcessFile).FileInformation.FullPath;

            try
            {
                _shortFileName = Path.GetFileName(fileName);
                // Reported before the first read so the new file name shows even while the first
                // block is pending.
                ReportProgress();

                if (_fileReadParameters.UseDynamicBufferSize)
                {
                    // With dynamic buffer size, the block size follows the overlap buffer, which
                    // ResetState may have resized for this file, so a block always fits the shared
                    // buffer.
                    _readBuffer = new byte[_blockSynchronization.OverlapBuffer.Length];
                }

                var readSize = _readBuffer.Length;
                // Starts equal to readSize so the loop runs at least once, even for an empty file.
                var bytesRead = readSize;
                // A verification read uses fixed options and ignores the configured async and
                // cache settings; a copy read uses those settings and the source's write
                // protection.
                fileStreamRead = _verification
                    ? StreamHelper.GetInputStream(fileName, false, true, false, false, readSize)
                    : StreamHelper.GetInputStream(fileName, _sourceIsWriteProtected, true, _fileReadParameters.UseAsyncIORead, _fileReadParameters.UseReadCache, readSize);

                // The first short read ends the file; a file of an exact multiple of the buffer
                // ends with an empty last block.
                while (bytesRead == readSize &&
                       (!_blockSynchronization.HasCriticalConsumers ||
                        (_blockSynchronization.CriticalConsumersActive &&
                         !_blockSynchronization.ExceptionOnAllCriticalConsumers)))
                {
                    // Example: with a 1 MiB buffer and a 2.5 MiB file, reads return 1 MiB, 1 MiB
                    // and 0.5 MiB; the third read is short, so it is published as the last block
                    // and the loop ends.
                    bytesRead = fileStreamRead.Read(_readBuffer, 0, readSize);

                    totalRead += bytesRead;
                    _totalBytesRead += bytesRead;
                    _bytesProcessedAfterUpdate += bytesRead;
                    // Example: with a 10 MB step and 4 MB blocks, the report comes after the third
                    // block (12 MB), and the extra 2 MB carry over, so reports stay evenly spaced.
                    if (_bytesProcessedAfterUpdate > _progressUpdateStep)
                    {
                        ReportProgress();
                        _bytesProcessedAfterUpdate -= _progressUpdateStep;
                    }

                    // Blocks until every consumer has taken the previous block; a short read is
                    // flagged as the file's last block.
                    CopyReadBufferToOverlapBuffer(bytesRead, bytesRead < readSize);
                }

                ReportProgress();
                // Cleared so the next file starts its throttle count from zero after this final
                // report.
                _bytesProcessedAfterUpdate = 0;

                // True when the loop ended because the critical consumers gave up rather than
                // because the file ended; consumers still waiting are then released with no data.
                if (_blockSynchronization.HasCriticalConsumers &&
                    (!_blockSynchronization.CriticalConsumersActive ||
                     _blockSynchronization.ExceptionOnAllCriticalConsumers))
                {
                    TerminateBlockSynchronization();
                }

                // Reported as a success with the bytes actually read, also when reading stopped
                // early because the critical consumers had failed.
                returnResult = new FileProcessSucces(fileName, totalRead, false);
            }
            catch (OperationCanceledException operationCanceled)
            {
                // A cancellation always counts as fatal, so consumers see this producer as failed
                // for good and not only for this file.
                _fatalExceptionOrCanceled = true;

                lock (_processSynchronization)
                {
                    _processSynchronization.ProducerFailed = true;
                    _processSynchronization.FatalExceptionOnProducer = _fatalExceptionOrCanceled;
                }
                TerminateBlockSynchronization();

                returnResult = new FileProcessFailure(fileName, totalRead, operationCanceled.Message, operationCanceled);
            }
            catch (Exception exc)
            {
                // Only a fatal access denial stops this producer for later files; any other
                // failure ends just this file.
                var reason = IOLogic.GetFailureReasonByException(exc, true, out var exFileName, out var errorCode, fileName);
                _fatalExceptionOrCanceled = reason == CopyFileFailureReason.AccessDeniedFatal;

                // Releases the consumers waiting for the next block before the process step is
                // marked as failed.
                TerminateBlockSynchronization();

                lock (_processSynchronization)
                {
                    _processSynchronization.ProducerFailed = true;
                    _processSynchronization.FatalExceptionOnProducer = _fatalExceptionOrCanceled;
                }

                _logger.Debug($"Exception occured in {Name}, Fatal = {_fatalExceptionOrCanceled}");
                returnResult = new FileProcessFailure(fileName, totalRead, exc.Message, exc);
            }
            finally
            {
                // Closes the stream on every path; it is still null when opening it failed.
                fileStreamRead?.Dispose();
            }

            return returnResult;
        }

        private void ReportProgress()
        {
            // Carries the running total across all files, not the bytes of the current file.
            _readProgress?.Report(new ByteProgress(_shortFileName, _totalBytesRead, _stopWatch.ElapsedMilliseconds, 0));
        }

        private void CopyReadBufferToOverlapBuffer(int bytesRead, bool lastBlock)
        {
            // Enter and Exit keep the lock across the copy, the flag updates and the pulse, so a
            // consumer never sees a half-written block.
            Monitor.Enter(_blockSynchronization);
            try
            {
                // ProcessedByAllConsumers counts consumers that stopped for good as done, so a
                // fatally failed consumer never holds up the producer.
                while (!_blockSynchronization.ProcessedByAllConsumers && !_cancelToken.IsCancellationRequested)
                {
                    Monitor.Wait(_blockSynchronization);
                }

                // A cancellation that ended the wait throws here, before the shared buffer is
                // touched.
                _cancelToken.ThrowIfCancellationRequested();

                Buffer.BlockCopy(_readBuffer, 0, _blockSynchronization.OverlapBuffer, 0, bytesRead);
                _blockSynchronization.BytesInOverlapBuffer = bytesRead;
                // Setting the count to 0 opens the new block to the consumers; each one adds
                // itself once it has taken the block.
                _blockSynchronization.ProcessedByConsumerCount = 0;
                _blockSynchronization.ProducerFailed = false;
                _blockSynchronization.LastBlock = lastBlock;
                _blockSynchronization.ResetFatalExceptions();

                // BlockIndex is raised only after the data and flags are set, because consumers
                // start on the block as soon as it moves.
                _blockSynchronization.BlockIndex++;

                Monitor.PulseAll(_blockSynchronization);
            }
            finally
            {
                Monitor.Exit(_blockSynchronization);
            }
        }

        private void TerminateBlockSynchronization()
        {
            lock (_blockSynchronization)
            {
                _blockSynchronization.ProducerFailed = true;
                // No bytes together with a failed producer tell the waiting consumers that this
                // file has no more data.
                _blockSynchronization.BytesInOverlapBuffer = 0;
                _blockSynchronization.FatalExceptionOnProducer = _fatalExceptionOrCanceled;

                Monitor.PulseAll(_blockSynchronization);
            }
        }

        /// <summary>
        /// One percent of the total, capped at 52428800 bytes.
        /// </summary>
        private void CalculateProgressUpdateStep(long totalBytesToProcess)
        {
            // Example: a 3,000,000,000-byte total gives a step of 30,000,000; a
            // 10,000,000,000-byte total gives 100,000,000, which is cut to the cap. A total under
            // 100 gives 0, so every non-empty read reports.
            _progressUpdateStep = totalBytesToProcess / 100;

            if (_progressUpdateStep > 52428800)
            {
                _progressUpdateStep = 52428800;
            }

            _bytesProcessedAfterUpdate = 0;
        }
    }
}
