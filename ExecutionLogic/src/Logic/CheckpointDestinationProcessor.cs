/*
 * Writes each folder or file handed out through a shared process slot to one destination storage,
 * then reads each written file back to feed verification consumers. Execute waits on
 * ThreadProcessSynchronization for a new process index and calls CreateDirectory for folders, or
 * WriteSingleFile and then ReadSingleFileForVerification for files. It stores the results in
 * ThreadProcessResults, then raises the shared counters and pulses so the producer can move on.
 * Copied data arrives block by block through the copy ThreadBlockSynchronization, which
 * WriteDataBuffer drains. The read-back runs the other way: this object acts as producer of the
 * verification channel through CopyReadBufferToOverlapBuffer. Progress reports are throttled by a
 * step computed once from the total byte count.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using ExecutionLogic.DataModels;
using ExecutionLogic.Process;
using IBusinessLogic.Entities.FileSystem;
using IBusinessLogic.Entities.Process;
using IBusinessLogic.Entities.Progress;
using IBusinessLogic.Entities.Storage;
using IBusinessLogic.Exceptions;
using log4net;
using Resources.Types;
using FenleNex.Win.SharedDependencies.StorageBrowser.FileSystemInfo;
using FenleNex.Win.SharedDependencies.Utilities.FileSystem;

namespace ExecutionLogic.Logic
{
    public partial class CheckpointDestinationProcessor : IThreadProcessor
    {
        protected static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Checked by each block wait loop after it wakes; ThrowIfCancellationRequested then turns
        /// a cancel into an OperationCanceledException that the read-back's catch handles.
        /// </summary>
        public CancellationToken _cancelToken;

        /// <summary>
        /// Write time and verification time are measured separately, and Execute stops both while
        /// it waits for the next process, so idle time between processes is not counted.
        /// </summary>
        private Stopwatch _writeStopWatch;
        private Stopwatch _verificationStopWatch;
        /// <summary>
        /// Maps a process index to its destination path; an index without an entry makes
        /// CreateDirectory report the folder as skipped.
        /// </summary>
        private Dictionary<long, string> _processList;
        private FileIOParameters _fileCopyParameters;
        /// <summary>
        /// Shared with the producer and the other consumers: it carries the current process and
        /// collects per-thread results, and Execute locks it before it locks the copy channel.
        /// </summary>
        private ThreadProcessSynchronization _processSynchronization;
        /// <summary>
        /// Block channel this thread consumes while writing a file.
        /// </summary>
        private ThreadBlockSynchronization _copySynchronization;
        /// <summary>
        /// Block channel this thread produces into while reading a written file back.
        /// </summary>
        private ThreadBlockSynchronization _verificationSynchronization;

        /// <summary>
        /// Local buffer for read file data.
        /// </summary>
        private byte[] _readBuffer;

        /// <summary>
        /// Total bytes read.
        /// </summary>
        private long _totalBytesRead;

        /// <summary>
        /// Local buffer for write file data to destination.
        /// </summary>
        private byte[] _writeBuffer;

        /// <summary>
        /// Total bytes written to destination.
        /// </summary>
        private long _totalBytesWritten;

        /// <summary>
        /// Trigger step for progress update.
        /// </summary>
        private long _progressUpdateStep;

        /// <summary>
        /// Bytes read or written since last update progress.
        /// </summary>
        private long _bytesProcessedAfterUpdate;

        /// <summary>
        /// Set on cancel or on a fatal read-back failure; once true, Execute takes no new process,
        /// and TerminateBlockSynchronization copies it into FatalExceptionOnProducer.
        /// </summary>
        private bool _fatalExceptionOrCanceled;

        private IProgress<ByteProgress> _writeProgress;

        private IProgress<ByteProgress> _verificationProgress;

        /// <summary>
        /// Bare file name shown in progress reports; it changes when a directory is created or a
        /// file is read back.
        /// </summary>
        private string _shortFileName;

        /// <summary>
        /// Remaining bytes allowed on this destination; WriteDataBuffer subtracts every block from
        /// it when checking is on.
        /// </summary>
        private long _transferLimit;

        private bool _checkTransferLimit;

        private bool _checkForFilesPaths;

        /// <summary>
        /// Passed with each verification progress report, in the position where write progress
        /// reports pass 0.
        /// </summary>
        private int _transferIndex;

        private readonly IStorage _storage;

        /// <summary>
        /// Slot of this thread's write or folder result in ThreadProcessResults; a file's
        /// verification result goes two slots further, at ResultIndex + 2.
        /// </summary>
        public int ResultIndex { get; private set; }

        public string Name { get; private set; }

        public delegate void FatalExceptionEventHandler(
            object sender,
            int index,
            IFileInformation fileInformation,
            FileProcessFailure failure);

        public event FatalExceptionEventHandler FatalExceptionOccured;

        /// <summary>
        /// Copies its settings out of transferInformation and keeps the shared synchronization
        /// objects. Both buffers start at the configured BufferSize, and the read buffer may be
        /// replaced later when dynamic buffer size is on.
        /// </summary>
        public CheckpointDestinationProcessor(
            int resultIndex,
            int transferIndex,
            string name,
            DestinationTransferInformation transferInformation,
            ref ThreadProcessSynchronization processSynchronization,
            ref ThreadBlockSynchronization copySynchronization,
            ref ThreadBlockSynchronization verificationSynchronization,
            CancellationToken cancelToken,
            FileIOParameters fileCopyParameters)
        {
            ResultIndex = resultIndex;
            _transferIndex = transferIndex;
            Name = name;
            _processList = transferInformation.ProcessList;
            _transferLimit = transferInformation.TransferLimit;
            // Any limit of 0 or above is enforced, so a limit of 0 fails on the first non-empty
            // block; -1 turns checking off.
            _checkTransferLimit = _transferLimit > -1;
            _checkForFilesPaths = transferInformation.CheckForFilesPaths;
            _writeProgress = transferInformation.WriteProgress;
            _verificationProgress = transferInformation.VerificationProgress;
            _cancelToken = cancelToken;
            _processSynchronization = processSynchronization;
            _copySynchronization = copySynchronization;
            _verificationSynchronization = verificationSynchronization;
            _fileCopyParameters = fileCopyParameters;

            _readBuffer = new byte[_fileCopyParameters.BufferSize];
            _writeBuffer = new byte[_fileCopyParameters.BufferSize];

            _storage = transferInformation.Storage;

            _writeStopWatch = new Stopwatch();
            _verificationStopWatch = new Stopwatch();
            // The step depends only on the total byte count, so it stays fixed for the lifetime of
            // this processor.
            CalculateProgressUpdateStep(transferInformation.TotalBytesToProcess);
        }

        public void Execute()
        {
            var processIndex = 0;
            // The loop ends once processing is marked finished or this thread hit a fatal error or
            // cancel; a non-fatal file failure keeps it running.
            while (!_processSynchronization.FinishedProcessing && !_fatalExceptionOrCanceled)
            {
                IProcess currentProcess;
                lock (_processSynchronization)
                {
                    _writeStopWatch.Stop();
                    _verificationStopWatch.Stop();

                    // processIndex counts the processes this thread has handled, and the wait ends
                    // as soon as the shared ProcessIndex differs from it.
                    while (_processSynchronization.ProcessIndex == processIndex)
                    {
                        Monitor.Wait(_processSynchronization);
                    }

                    processIndex++;
                    _writeStopWatch.Start();
                }

                currentProcess = _processSynchronization.Process;

                // Only ProcessFolder and ProcessFile produce results; any other process type still
                // counts as processed in the lock below.
                if (currentProcess is ProcessFolder)
                {
                    var folderProcess = currentProcess as ProcessFolder;

                    // This report goes out before the directory is made, so it still carries the
                    // previous short file name.
                    ReportWriteProgress();
                    _processSynchronization.ThreadProcessResults[ResultIndex] =
                        CreateDirectory(folderProcess.DirectoryInformation, folderProcess.Index);
                }
                else if (currentProcess is ProcessFile)
                {
                    var fileProcess = currentProcess as ProcessFile;

                    // The out parameter returns the path that the read-back opens next.
                    _processSynchronization.ThreadProcessResults[ResultIndex] = WriteSingleFile(
                        fileProcess.FileInformation,
                        fileProcess.Index,
                        _checkTransferLimit,
                        _checkForFilesPaths,
                        out var sourceFileName);

                    // From here on, elapsed time counts toward verification rather than writing.
                    _writeStopWatch.Stop();
                    _verificationStopWatch.Start();

                    // Tape destinations skip the read-back, so no verification result is stored at
                    // ResultIndex + 2 for them.
                    if (_storage.StorageType != StorageType.Tape)
                    {
                        _processSynchronization.ThreadProcessResults[ResultIndex + 2] =
                            ReadSingleFileForVerification(sourceFileName, _verificationSynchronization);
                    }
                }

                // The process lock is taken before the copy lock; any code that takes both must
                // keep this order to avoid deadlock.
                lock (_processSynchronization)
                {
                    lock (_copySynchronization)
                    {
                        // Each finished process records on the copy channel whether this thread
                        // ended fatally, then wakes every waiter on that channel.
                        if (_fatalExceptionOrCanceled)
                        {
                            _copySynchronization.FatalExceptionOnCriticalConsumerCount++;
                        }
                        else
                        {
                            _copySynchronization.ExceptionOnCriticalConsumerCount++;
                        }

                        Monitor.PulseAll(_copySynchronization);
                    }

                    if (_fatalExceptionOrCanceled)
                    {
                        _processSynchronization.FatalExceptionOnConsumerCount++;
                        _processSynchronization.FatalExceptionOnConsumerCount++;
                    }

                    _processSynchronization.ProcessedByConsumerCount++;
                    _processSynchronization.ProcessedByConsumerCount++;

                    // Wakes the producer and the other threads waiting for this process to be
                    // counted as done.
                    Monitor.PulseAll(_processSynchronization);
                }
            }
        }

        /// <summary>
        /// Reads a previously copied file and pushes it to the verification consumers.
        /// </summary>
        /// <param name="fileName">The filename of the previous copied file.</param>
        /// <param name="threadBlockSynchronization">Synchronization object to use.</param>
        /// <returns>Returns a <see cref="IThreadProcessResult"/> object.</returns>
        private IThreadProcessResult ReadSingleFileForVerification(
            string fileName,
            ThreadBlockSynchronization threadBlockSynchronization)
        {
            IThreadProcessResult returnResult = null;
            Stream fileStreamRead = null;
            var totalRead = 0L;

            try
            {
                // Progress is reported once with the new name before any bytes are read.
                _shortFileName = Path.GetFileName(fileName);
                ReportVerificationProgress();

                // The buffer is resized to the verification overlap buffer so one read fills at
                // most one block; without this, a read larger than the overlap buffer would make
                // Buffer.BlockCopy throw.
                if (_fileCopyParameters.UseDynamicBufferSize)
                {
                    // Switch buffer to dynamic buffer size
                    _readBuffer = new byte[_verificationSynchronization.OverlapBuffer.Length];
                }

                // bytesRead starts equal to readSize so the loop body runs at least once; an empty
                // file therefore publishes one empty last block.
                var readSize = _readBuffer.Length;
                var bytesRead = readSize;
                // A bucket is read back through its own streams, a drive through the file system.
                fileStreamRead = _storage.StorageType == StorageType.S3
                    ? _storage.StreamProvider.GetStream(fileName, FileMode.Open, FileAccess.Read)
                    : StreamHelper.GetInputStream(
                        fileName,
                        false,
                        true,
                        false,
                        false,
                        readSize);

                // Reading continues while each read fills the buffer and, if critical consumers
                // exist, they are still active and have not all failed. Example: a 150,000-byte
                // file with a 65,536-byte buffer is read as 65,536, 65,536 and 18,928 bytes, and
                // the short third block goes out with lastBlock true. A file of exactly 131,072
                // bytes ends with a read of 0, sent as an empty last block.
                while (bytesRead == readSize &&
                       (!threadBlockSynchronization.HasCriticalConsumers ||
                        (threadBlockSynchronization.CriticalConsumersActive &&
                         !threadBlockSynchronization.ExceptionOnAllCriticalConsumers)))
                {
                    bytesRead = fileStreamRead.Read(_readBuffer, 0, readSize);

                    totalRead += bytesRead;
                    _totalBytesRead += bytesRead;
                    _bytesProcessedAfterUpdate += bytesRead;
                    // The counter keeps its remainder instead of resetting: with a 10,000-byte
                    // step, a 65,536-byte read reports and leaves 55,536, so the next read reports
                    // again.
                    if (_bytesProcessedAfterUpdate > _progressUpdateStep)
                    {
                        ReportVerificationProgress();
                        _bytesProcessedAfterUpdate -= _progressUpdateStep;
                    }

                    CopyReadBufferToOverlapBuffer(threadBlockSynchronization, bytesRead, bytesRead < readSize);
                }

                // A final report shows the file's full total, and the counter restarts at zero for
                // the next file.
                ReportVerificationProgress();
                _bytesProcessedAfterUpdate = 0;

                // If the loop stopped because the critical consumers are inactive or have all
                // failed, the channel is terminated so that consumers still waiting are released.
                if (threadBlockSynchronization.HasCriticalConsumers &&
                    (!threadBlockSynchronization.CriticalConsumersActive ||
                     threadBlockSynchronization.ExceptionOnAllCriticalConsumers))
                {
                    TerminateBlockSynchronization(threadBlockSynchronization);
                }

                // Success carries the bytes actually read, even when the loop stopped early
                // because the critical consumers were gone.
                returnResult = new FileProcessSucces(fileName, totalRead, false);
            }
            catch (OperationCanceledException operationCanceled)
            {
                // A cancel is always fatal: the flag ends Execute's loop and reaches consumers
                // through FatalExceptionOnProducer.
                _fatalExceptionOrCanceled = true;

                TerminateBlockSynchronization(threadBlockSynchronization);

                returnResult = new FileProcessFailure(fileName, totalRead, operationCanceled.Message, operationCanceled);
            }
            catch (Exception exc)
            {
                var reason = IOLogic.GetFailureReasonByException(exc, true, out var exFileName, out var errorCode, fileName);
                // Only an AccessDeniedFatal reason (or a cancel of the write) stops the thread.
                // Other read errors fail this file only.
                _fatalExceptionOrCanceled |= reason == CopyFileFailureReason.AccessDeniedFatal;

                TerminateBlockSynchronization(threadBlockSynchronization);

                _logger.Debug(
                    $"Exception occured in ReadSingleFileForVerification, Fatal = {_fatalExceptionOrCanceled}");
                returnResult = new FileProcessFailure(fileName, totalRead, exc.Message, exc);
            }
            finally
            {
                // If opening the stream threw, fileStreamRead is still null, and the exception
                // from Close is swallowed by the empty catch.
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

        private IThreadProcessResult CreateDirectory(
            IDirectoryInformation directoryInformation,
            long index)
        {
            IThreadProcessResult returnResult = null;
            var targetName = string.Empty;

            try
            {
                // Only indexes present in _processList are created; a missing index yields a
                // Skipped result whose Target stays empty.
                if (_processList.TryGetValue(index, out targetName))
                {
                    _storage.CreateDirectory(new DirectoryInformation(directoryInformation, targetName));
                    _shortFileName = Path.GetFileName(targetName);
                    ReportWriteProgress();
                    returnResult = new FolderProcessSucces { Target = targetName };
                }
                else
                {
                    returnResult = new FolderProcessSucces { Skipped = true, Target = targetName };
                }
            }
            catch (Exception exception)
            {
                // Failures are logged and returned, never rethrown, so Execute always has a result
                // to store.
                _logger.ErrorFormat($"Exception on creating directory '{targetName}'. Message: {exception.Message}");
                returnResult = new FolderProcessFailure { Target = targetName, Exception = exception, Message = exception.Message };
            }

            return returnResult;
        }

        private void ReportWriteProgress()
        {
            _writeProgress?.Report(
                new ByteProgress(_shortFileName, _totalBytesWritten, _writeStopWatch.ElapsedMilliseconds, 0));
        }

        private void ReportVerificationProgress()
        {
            _verificationProgress?.Report(
                new ByteProgress(
                    _shortFileName,
                    _totalBytesRead,
                    _verificationStopWatch.ElapsedMilliseconds,
                    _transferIndex));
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
                // Acting as producer, this thread blocks until every consumer has taken the
                // previous block, or until a cancel arrives together with a pulse.
                while (!blockSynchronization.ProcessedByAllConsumers && !_cancelToken.IsCancellationRequested)
                {
                    Monitor.Wait(blockSynchronization);
                }

                // A cancel leaves through this exception while the lock is held, so no partial
                // block is published.
                _cancelToken.ThrowIfCancellationRequested();

                Buffer.BlockCopy(_readBuffer, 0, blockSynchronization.OverlapBuffer, 0, bytesRead);
                blockSynchronization.BytesInOverlapBuffer = bytesRead;
                // Zeroing the count and clearing the failure and fatal flags starts a fresh tally
                // for the block being published.
                blockSynchronization.ProcessedByConsumerCount = 0;
                blockSynchronization.ProducerFailed = false;
                blockSynchronization.LastBlock = lastBlock;
                blockSynchronization.ResetFatalExceptions();

                // Consumers detect a new block by BlockIndex moving past the value they last saw,
                // so it changes only after the data and flags are in place.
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
        /// Write data from data buffer to the file stream.
        /// </summary>
        /// <param name="fileStreamWrite">The Stream to write to.</param>
        /// <param name="totalWrite">Total written to the stream.</param>
        /// <param name="blockIndex">The current block index of the block synchronization.</param>
        /// <param name="checkTransferLimit">Transfer limit should checked, or not.</param>
        /// <param name="bytesWritten">Count of written bytes.</param>
        /// <returns>The total written data to the given stream, including the written data additional to <paramref name="totalWrite"/></returns>
        /// <exception cref="IBusinessLogic.Exceptions.TransferLimitException">
        /// Thrown if the defined transfer limit was reached.
        /// </exception>
        private long WriteDataBuffer(
            Stream fileStreamWrite,
            long totalWrite,
            ref long blockIndex,
            bool checkTransferLimit,
            out int bytesWritten)
        {
            var bytes = 0;

            // Read data from buffer and give it back to the write stream
            Monitor.Enter(_copySynchronization);
            try
            {
                // Waits while nothing has been published yet (BlockIndex 0), or while the shared
                // BlockIndex still equals the one this consumer last took. A failed producer or a
                // cancel also ends the wait.
                while ((_copySynchronization.BlockIndex == 0 || blockIndex == _copySynchronization.BlockIndex) &&
                       !_copySynchronization.ProducerFailed && !_cancelToken.IsCancellationRequested)
                {
                    Monitor.Wait(_copySynchronization);
                }

                _cancelToken.ThrowIfCancellationRequested();

                // After TerminateBlockSynchronization, BytesInOverlapBuffer is 0, so nothing is
                // copied or written for a failed producer.
                bytes = bytesWritten = _copySynchronization.BytesInOverlapBuffer;
                Buffer.BlockCopy(_copySynchronization.OverlapBuffer, 0, _writeBuffer, 0, bytes);

                // A failed producer's block is not counted as consumed.
                if (!_copySynchronization.ProducerFailed)
                {
                    _copySynchronization.ProcessedByConsumerCount++;
                }

                Monitor.PulseAll(_copySynchronization);

                // The caller's blockIndex advances so that its next call waits for the following
                // block.
                blockIndex++;
            }
            catch
            {
                throw;
            }
            finally
            {
                Monitor.Exit(_copySynchronization);
            }

            // A block shorter than the overlap buffer is the file's last one, which forces a
            // progress report below.
            var lastBlock = bytes < _copySynchronization.OverlapBuffer.Length;

            // The limit is charged before writing, so the block that crosses it is never written.
            // Example: with 100,000 bytes left, a 65,536-byte block leaves 34,464; the next
            // 65,536-byte block drives it to -31,072 and throws TransferLimitException. Reaching
            // exactly 0 is still allowed.
            if (checkTransferLimit)
            {
                _transferLimit -= bytes;
                if (_transferLimit < 0L)
                {
                    throw new TransferLimitException();
                }
            }

            fileStreamWrite.Write(_writeBuffer, 0, bytes);
            totalWrite += bytes;

            _totalBytesWritten += bytes;

            _bytesProcessedAfterUpdate += bytes;
            // Unlike the read-back loop, the write path also reports on the last block, so the
            // file's final total always shows.
            if (_bytesProcessedAfterUpdate > _progressUpdateStep || lastBlock)
            {
                ReportWriteProgress();
                _bytesProcessedAfterUpdate -= _progressUpdateStep;
            }

            return totalWrite;
        }

        /// <summary>
        /// Sets properties for terminating the given <see cref="ThreadBlockSynchronization"/>.
        /// </summary>
        /// <param name="blockSynchronization">The thread block synchronization object to terminate.</param>
        private void TerminateBlockSynchronization(ThreadBlockSynchronization blockSynchronization)
        {
            // Marks the producer failed with an empty buffer and wakes all waiters; a consumer
            // waiting for a new block leaves its wait on ProducerFailed, as WriteDataBuffer does.
            Monitor.Enter(blockSynchronization);
            blockSynchronization.ProducerFailed = true;
            blockSynchronization.BytesInOverlapBuffer = 0;
            blockSynchronization.FatalExceptionOnProducer = _fatalExceptionOrCanceled;

            Monitor.PulseAll(blockSynchronization);
            Monitor.Exit(blockSynchronization);
        }

        private void CalculateProgressUpdateStep(long totalBytesToProcess)
        {
            // One percent of the total, capped below. Example: 1,000,000 bytes gives a step of
            // 10,000, and 10,000,000,000 bytes gives 100,000,000, which is cut to 52428800. Totals
            // under 100 give 0, so every non-empty read or write reports.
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
