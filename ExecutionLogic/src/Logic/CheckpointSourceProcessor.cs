/*
 * Reads each source file handed out through a shared process slot and publishes its data block by
 * block to consumers: once for copying and, when needed, a second time for verification. Execute
 * waits on ThreadProcessSynchronization for a new process index and answers folders with an
 * immediate success. For files it calls ReadSingleFile with the copy channel and then with the
 * verification channel, storing the results at ResultIndex and ResultIndex + 2. Every block passes
 * through CopyReadBufferToOverlapBuffer, which waits until all consumers have taken the previous
 * block. Failures end a channel through TerminateBlockSynchronization and mark the process slot as
 * ProducerFailed.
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
    public class CheckpointSourceProcessor : IThreadProcessor
    {
        protected static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        public CancellationToken _cancelToken;

        /// <summary>
        /// Started after the copy read and stopped at the next wait, so the reported elapsed time
        /// covers verification reads and skipped files, not copy reads.
        /// </summary>
        private Stopwatch _stopWatch;
        private Queue<IProcess> _processQueue;
        private IProgress<ByteProgress> _verificationProgress;
        private FileIOParameters _fileCopyParameters;
        private ThreadProcessSynchronization _processSynchronization;
        private ThreadBlockSynchronization _copySynchronization;
        private ThreadBlockSynchronization _verificationSynchronization;

        private byte[] _readBuffer;
        private long _totalBytesRead;
        private long _progressUpdateStep;
        private long _bytesProcessedAfterUpdate;
        /// <summary>
        /// Set on cancel or on an AccessDeniedFatal read failure; Execute stops after the current
        /// process once it is true.
        /// </summary>
        private bool _fatalExceptionOrCanceled;
        /// <summary>
        /// Taken from the source storage at construction and passed only to the copy read's stream
        /// options.
        /// </summary>
        private bool _sourceIsWriteProtected;
        private string _shortFileName;

        public int ResultIndex { get; private set; }

        public string Name { get; private set; }

        /// <summary>
        /// Reads its settings from readInformation, while the verification progress sink arrives as
        /// a separate argument; both channels and the process slot are shared with the consumers.
        /// </summary>
        public CheckpointSourceProcessor(
            int resultIndex,
            string name,
            SourceReadInformation readInformation,
            IProgress<ByteProgress> verificationProgress,
            ref ThreadProcessSynchronization processSynchronization,
            ref ThreadBlockSynchronization copySynchronization,
            ref ThreadBlockSynchronization verificationSynchronization,
            CancellationToken cancelToken,
            FileIOParameters fileCopyParameters)
        {
            ResultIndex = resultIndex;
            Name = name;
            _processQueue = readInformation.ProcessQueue;
            _verificationProgress = verificationProgress;
            _sourceIsWriteProtected = readInformation.Storage.WriteProtected;
            _cancelToken = cancelToken;
            _processSynchronization = processSynchronization;
            _copySynchronization = copySynchronization;
            _verificationSynchronization = verificationSynchronization;
            _fileCopyParameters = fileCopyParameters;
            _readBuffer = new byte[_fileCopyParameters.BufferSize];

            _stopWatch = new Stopwatch();
            CalculateProgressUpdateStep(readInformation.TotalBytesToProcess);
        }

        /// <summary>
        /// Executes the read file process.
        /// </summary>
        public void Execute()
        {
            var processIndex = 0;

            // A non-fatal read failure leaves the flag false, so the loop goes on to the next
            // process.
            while (!_processSynchronization.FinishedProcessing && !_fatalExceptionOrCanceled)
            {
                lock (_processSynchronization)
                {
                    _stopWatch.Stop();
                    // The wait ends once the shared ProcessIndex differs from the count of
                    // processes this thread has handled.
                    while (_processSynchronization.ProcessIndex == processIndex)
                    {
                        Monitor.Wait(_processSynchronization);
                    }

                    processIndex++;
                }

                var process = _processSynchronization.Process;
                var folderProcess = process as ProcessFolder;
                if (folderProcess != null)
                {
                    // Folders need no reading, so the source side reports success with the
                    // folder's own path.
                    _processSynchronization.ThreadProcessResults[ResultIndex] = new FolderProcessSucces
                    {
                        Target = folderProcess.DirectoryInformation.FullPath
                    };
                }
                else
                {
                    var fileProcess = process as ProcessFile;
                    if (fileProcess != null)
                    {
                        // The copy read always comes first, and its result goes into this thread's
                        // own slot.
                        _processSynchronization.ThreadProcessResults[ResultIndex] =
                            ReadSingleFile(process, _copySynchronization, false);
                        _stopWatch.Start();
                        // A second read feeds the verification channel only when the file has no
                        // stored hash or is marked modified.
                        if (string.IsNullOrEmpty(fileProcess.Hash) || fileProcess.Modified)
                        {
                            _processSynchronization.ThreadProcessResults[ResultIndex + 2] =
                                ReadSingleFile(process, _verificationSynchronization, true);
                        }
                        else
                        {
                            // Otherwise the file's size counts as verified without being read, so
                            // progress still reaches the total. Example: a skipped 4,096-byte file
                            // adds 4,096 to _totalBytesRead and reports once.
                            _totalBytesRead += (process as ProcessFile).FileInformation.Size;
                            ReportProgress();
                        }
                    }
                }

                lock (_processSynchronization)
                {
                    // ProcessedByProducer and the raised consumer count tell the waiting threads
                    // that the source side is done with this process.
                    _processSynchronization.ProcessedByProducer = true;
                    _processSynchronization.ProcessedByConsumerCount++;
                    Monitor.PulseAll(_processSynchronization);
                }
            }
        }

        /// <summary>
        /// Reads a single file and push it to the bound consumers.
        /// </summary>
        /// <param name="process">The process, containing the <see cref="IFileSystemInformation"/> object.</param>
        /// <param name="threadBlockSynchronization">Synchronization object to use.</param>
        /// <param name="verification">Defines, that the read will be for verification use.</param>
        /// <returns>Returns a <see cref="IThreadProcessResult"/> object.</returns>
        private IThreadProcessResult ReadSingleFile(
            IProcess process,
            ThreadBlockSynchronization threadBlockSynchronization,
            bool verification)
        {
            IThreadProcessResult returnResult = null;
            FileStream fileStreamRead = null;
            var totalRead = 0L;

            IFileInformation fileInformation = null;
            if (process is ProcessFile || process is ProcessRepair)
            {
                fileInformation = (process as ProcessFile).FileInformation;
            }
            else if (process is ProcessVerify)
            {
                fileInformation = (process as ProcessVerify).FileInformation;
            }

            try
            {
                _shortFileName = Path.GetFileName(fileInformation.FullPath);

                // Only verification reads report progress or move the byte counters; copy reads
                // leave them unchanged.
                if (verification)
                {
                    ReportProgress();
                }

                if (_fileCopyParameters.UseDynamicBufferSize)
                {
                    // Switch buffer to dynamic buffer size
                    _readBuffer = new byte[threadBlockSynchronization.OverlapBuffer.Length];
                }

                var readSize = _readBuffer.Length;
                var bytesRead = readSize;
                // Verification reads open the file with fixed options, while copy reads pass the
                // write-protect flag and the configured async and read-cache settings.
                if (verification)
                {
                    fileStreamRead = StreamHelper.GetInputStream(fileInformation.FullPath, false, true, false, false, readSize);
                }
                else
                {
                    fileStreamRead = StreamHelper.GetInputStream(
                        fileInformation.FullPath,
                        _sourceIsWriteProtected,
                        true,
                        _fileCopyParameters.UseAsyncIORead,
                        _fileCopyParameters.UseReadCache,
                        readSize);
                }

                // A short read ends the file; the loop also stops when critical consumers exist
                // but are inactive or have all failed. Example: a 10-byte file with a 65,536-byte
                // buffer is one read of 10 bytes, sent as the last block.
                while (bytesRead == readSize &&
                       (!threadBlockSynchronization.HasCriticalConsumers ||
                        (threadBlockSynchronization.CriticalConsumersActive &&
                         !threadBlockSynchronization.ExceptionOnAllCriticalConsumers)))
                {
                    bytesRead = fileStreamRead.Read(_readBuffer, 0, readSize);

                    totalRead += bytesRead;
                    if (verification)
                    {
                        _totalBytesRead += bytesRead;
                        _bytesProcessedAfterUpdate += bytesRead;
                        if (_bytesProcessedAfterUpdate > _progressUpdateStep)
                        {
                            ReportProgress();
                            _bytesProcessedAfterUpdate -= _progressUpdateStep;
                        }
                    }

                    CopyReadBufferToOverlapBuffer(threadBlockSynchronization, bytesRead, bytesRead < readSize);
                }

                if (verification)
                {
                    ReportProgress();
                }

                // Reset after both kinds of read, so no remainder carries over to the next file.
                _bytesProcessedAfterUpdate = 0;

                // When the critical consumers stopped the loop, the channel is terminated so any
                // consumer still waiting is released.
                if (threadBlockSynchronization.HasCriticalConsumers &&
                    (!threadBlockSynchronization.CriticalConsumersActive ||
                     threadBlockSynchronization.ExceptionOnAllCriticalConsumers))
                {
                    TerminateBlockSynchronization(threadBlockSynchronization);
                }

                returnResult = new FileProcessSucces(fileInformation.FullPath, totalRead, false);
            }
            catch (OperationCanceledException operationCanceled)
            {
                _fatalExceptionOrCanceled = true;

                // A cancel marks the shared process slot as failed and fatal before ending the
                // block channel, so threads waiting on either object learn of it.
                lock (_processSynchronization)
                {
                    _processSynchronization.ProducerFailed = true;
                    _processSynchronization.FatalExceptionOnProducer = _fatalExceptionOrCanceled;
                }
                TerminateBlockSynchronization(threadBlockSynchronization);

                returnResult = new FileProcessFailure(
                    fileInformation.FullPath,
                    totalRead,
                    operationCanceled.Message,
                    operationCanceled);
            }
            catch (Exception exc)
            {
                var reason = IOLogic.GetFailureReasonByException(exc, true, out var exFileName, out var errorCode, fileInformation.FullPath);
                // Only an AccessDeniedFatal reason makes the failure fatal and stops Execute;
                // other errors fail this file alone.
                _fatalExceptionOrCanceled = reason == CopyFileFailureReason.AccessDeniedFatal;

                TerminateBlockSynchronization(threadBlockSynchronization);

                lock (_processSynchronization)
                {
                    _processSynchronization.ProducerFailed = true;
                    _processSynchronization.FatalExceptionOnProducer = _fatalExceptionOrCanceled;
                }

                _logger.Debug($"Exception occured in ReadSinglefile, Fatal = {_fatalExceptionOrCanceled}");
                returnResult = new FileProcessFailure(fileInformation.FullPath, totalRead, exc.Message, exc);
            }
            finally
            {
                // If opening the stream threw, fileStreamRead is null, and the exception from
                // Close is swallowed by the empty catch.
                try
                {
                    fileStreamRead.Close();
                    fileStreamRead.Dispose();
                }
                catch
                {
                    // ignored
                }
            }

            return returnResult;
        }

        /// <summary>
        /// Reports the current progress.
        /// </summary>
        private void ReportProgress()
        {
            _verificationProgress?.Report(
                new ByteProgress(_shortFileName, _totalBytesRead, _stopWatch.ElapsedMilliseconds, 0));
        }

        /// <summary>
        /// Copy data from read buffer to the overlap buffer of the <see cref="ThreadBlockSynchronization"/>.
        /// </summary>
        /// <param name="blockSynchronization">The block synchronization object to use.</param>
        /// <param name="bytesRead">Bytes read to read buffer.</param>
        /// <param name="lastBlock">If true, this is the last or only block of data.</param>
        private void CopyReadBufferToOverlapBuffer(
            ThreadBlockSynchronization blockSynchronization,
            int bytesRead,
            bool lastBlock)
        {
            Monitor.Enter(blockSynchronization);
            try
            {
                // Blocks until every consumer has taken the previous block, or until a cancel
                // arrives together with a pulse.
                while (!blockSynchronization.ProcessedByAllConsumers && !_cancelToken.IsCancellationRequested)
                {
                    Monitor.Wait(blockSynchronization);
                }

                // A cancel leaves through this exception, which ReadSingleFile turns into a fatal
                // failure.
                _cancelToken.ThrowIfCancellationRequested();

                Buffer.BlockCopy(_readBuffer, 0, blockSynchronization.OverlapBuffer, 0, bytesRead);
                blockSynchronization.BytesInOverlapBuffer = bytesRead;
                blockSynchronization.ProcessedByConsumerCount = 0;
                blockSynchronization.ProducerFailed = false;
                blockSynchronization.LastBlock = lastBlock;
                blockSynchronization.ResetFatalExceptions();

                // Consumers detect a new block by BlockIndex changing, so it is raised only after
                // the data and flags are set.
                blockSynchronization.BlockIndex++;

                Monitor.PulseAll(blockSynchronization);
            }
            catch
            {
                throw;
            }
            finally
            {
                Monitor.Exit(blockSynchronization);
            }
        }

        /// <summary>
        /// Sets properties for terminating the given <see cref="ThreadBlockSynchronization"/>.
        /// </summary>
        /// <param name="blockSynchronization">The thread block synchronization object to terminate.</param>
        private void TerminateBlockSynchronization(ThreadBlockSynchronization blockSynchronization)
        {
            // Marks the producer failed with an empty buffer and wakes all waiters, so consumers
            // leave their block wait without data.
            Monitor.Enter(blockSynchronization);
            blockSynchronization.ProducerFailed = true;
            blockSynchronization.BytesInOverlapBuffer = 0;
            blockSynchronization.FatalExceptionOnProducer = _fatalExceptionOrCanceled;

            Monitor.PulseAll(blockSynchronization);
            Monitor.Exit(blockSynchronization);
        }

        private void CalculateProgressUpdateStep(long totalBytesToProcess)
        {
            // One percent of the total, capped below; for example, 5,000,000 bytes gives a step of
            // 50,000.
            _progressUpdateStep = totalBytesToProcess / 100;

            // Set maximum buffer step to prevent internal overflow... copy frameworks are doing the same.
            if (_progressUpdateStep > 52428800)
            {
                _progressUpdateStep = 52428800;
            }

            _bytesProcessedAfterUpdate = 0;
        }
    }
}
