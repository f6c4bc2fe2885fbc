using System;
using System.IO;
using System.Threading;
using ExecutionLogic.Process;
using IBusinessLogic.Entities.Process;
using Resources.Types;
using FenleNex.Win.SharedDependencies.StorageBrowser.FileSystemInfo;

namespace ExecutionLogic.Logic
{
    public partial class CheckpointDestinationProcessor
    {
        /// <summary>
        /// Writes the blocks of one file from the copy block synchronization to its target in this
        /// destination's process list, then gives the file its source times and attributes. A file
        /// this destination skips (or fails on) still takes every block, so the producer and the
        /// other destinations are not held up.
        /// </summary>
        /// <param name="sourceFileName">The file to read back for verification: the target written.</param>
        private IThreadProcessResult WriteSingleFile(
            IFileInformation fileInformation,
            long index,
            bool checkTransferLimit,
            bool checkForFilesPaths,
            out string sourceFileName)
        {
            IThreadProcessResult returnResult = null;
            Stream fileStreamWrite = null;
            long totalWrite = 0L;
            long blockIndex = 0L;

            if (!_processList.TryGetValue(index, out var targetName))
            {
                // Skipped on this destination: the existing file is what gets read back.
                _processList.TryGetValue(-index, out targetName);
                sourceFileName = targetName;
                totalWrite = DrainBlocks(ref blockIndex);
                return new FileProcessSucces(targetName, totalWrite, true);
            }

            sourceFileName = targetName;

            try
            {
                _shortFileName = Path.GetFileName(targetName);
                ReportWriteProgress();

                if (checkForFilesPaths)
                {
                    // Sorting into folders makes folders that no folder step created.
                    _storage.CreateFolderIfNotExists(_storage.GetDirectoryName(targetName));
                }

                if (_fileCopyParameters.WriteFiles)
                {
                    fileStreamWrite = _storage.StreamProvider.GetOutputStream(
                        targetName,
                        fileInformation,
                        _writeBuffer.Length,
                        _fileCopyParameters.UseWriteCache,
                        false,
                        _cancelToken);
                }

                int bytesWritten;
                do
                {
                    if (_fileCopyParameters.UseDynamicBufferSize && _writeBuffer.Length != _copySynchronization.OverlapBuffer.Length)
                    {
                        // Switch buffer to dynamic buffer size
                        _writeBuffer = new byte[_copySynchronization.OverlapBuffer.Length];
                    }

                    totalWrite = WriteDataBuffer(fileStreamWrite ?? Stream.Null, totalWrite, ref blockIndex, checkTransferLimit, out bytesWritten);
                }
                while (bytesWritten == _copySynchronization.OverlapBuffer.Length && !_copySynchronization.ProducerFailed);

                if (_copySynchronization.ProducerFailed)
                {
                    throw new IOException("error on producer");
                }

                if (fileStreamWrite is FileStream fileStream)
                {
                    fileStream.Flush(_fileCopyParameters.FlushImmediately);
                }
                fileStreamWrite?.Dispose();
                fileStreamWrite = null;

                if (_fileCopyParameters.WriteFiles && _fileCopyParameters.WriteFileAttributes)
                {
                    if (!_storage.SetFileAttributes(targetName, fileInformation, out var attributeException))
                    {
                        _logger.Warn($"Could not set the file times of '{targetName}': {attributeException?.Message}");
                    }
                }

                returnResult = new FileProcessSucces(targetName, totalWrite, false);
            }
            catch (OperationCanceledException operationCanceled)
            {
                _fatalExceptionOrCanceled = true;
                returnResult = new FileProcessFailure(targetName, totalWrite, operationCanceled.Message, operationCanceled);
            }
            catch (Exception exc)
            {
                var reason = IOLogic.GetFailureReasonByException(exc, false, out var message, out var errorCode, targetName);
                _fatalExceptionOrCanceled = reason == CopyFileFailureReason.AccessDeniedFatal;

                _logger.Debug($"Exception occured in WriteSingleFile, Fatal = {_fatalExceptionOrCanceled}, Message: {exc.Message}");
                returnResult = new FileProcessFailure(targetName, totalWrite, exc.Message, exc);
                if (_fatalExceptionOrCanceled)
                {
                    FatalExceptionOccured?.Invoke(this, _transferIndex, fileInformation, (FileProcessFailure)returnResult);
                }

                // This destination gives up on the file; once every destination has, the producer
                // stops reading it.
                lock (_copySynchronization)
                {
                    _copySynchronization.ExceptionOnCriticalConsumerCount++;
                    Monitor.PulseAll(_copySynchronization);
                }
                DrainBlocks(ref blockIndex);
            }
            finally
            {
                fileStreamWrite?.Dispose();
            }

            if (returnResult is FileProcessFailure && _fileCopyParameters.WriteFiles)
            {
                // A partly written file would later pass for a copy of another size.
                try
                {
                    if (File.Exists(targetName))
                    {
                        File.Delete(targetName);
                    }
                }
                catch (Exception deleteException)
                {
                    _logger.Debug($"Could not delete the incomplete file '{targetName}': {deleteException.Message}");
                }
            }

            return returnResult;
        }

        /// <summary>
        /// Takes the remaining blocks of the current file without writing them.
        /// </summary>
        private long DrainBlocks(ref long blockIndex)
        {
            long totalBytes = 0;
            var lastBlock = false;

            while (!lastBlock)
            {
                lock (_copySynchronization)
                {
                    // A write that failed on closing the file has taken its last block already.
                    if (_copySynchronization.LastBlock && blockIndex == _copySynchronization.BlockIndex)
                    {
                        return totalBytes;
                    }

                    while ((_copySynchronization.BlockIndex == 0 || blockIndex == _copySynchronization.BlockIndex) &&
                           !_copySynchronization.ProducerFailed && !_cancelToken.IsCancellationRequested)
                    {
                        Monitor.Wait(_copySynchronization);
                    }

                    if (_copySynchronization.ProducerFailed || _cancelToken.IsCancellationRequested)
                    {
                        return totalBytes;
                    }

                    totalBytes += _copySynchronization.BytesInOverlapBuffer;
                    lastBlock = _copySynchronization.LastBlock;
                    blockIndex = _copySynchronization.BlockIndex;
                    _copySynchronization.ProcessedByConsumerCount++;
                    Monitor.PulseAll(_copySynchronization);
                }
            }

            return totalBytes;
        }
    }
}
