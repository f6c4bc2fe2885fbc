/*
 * Performs one step of a move: looks up the target path for the given process by its index in the
 * destination's process list, then either creates that folder or moves that file to it on the
 * destination storage. A missing target marks the item as skipped. Moved bytes add to a running
 * total that feeds progress reports, and the short name of the current target is kept for those
 * reports. A cancellation, or a file failure classed as fatal access denial, sets the shared flag
 * that ends the calling loop; other failures only return a failure result.
 */
using System;
using System.IO;
using ExecutionLogic.Process;
using IBusinessLogic.Entities.Process;
using Resources.Types;
using FenleNex.Win.SharedDependencies.StorageBrowser.FileSystemInfo;

namespace ExecutionLogic.Logic
{
    public partial class MoveManager
    {
        /// <summary>
        /// Moves one file to its target in the process list, or creates one folder there. An item
        /// the list skips (negative key) is reported as skipped; a failure is reported with its
        /// exception, and a cancellation or fatal failure stops the loop.
        /// </summary>
        private IThreadProcessResult MovefileOrFolder(IProcess process)
        {
            var storage = _destinationTransferInformation.Storage;
            // TryGetValue leaves target null when the index is not in the list; both branches
            // below treat a null target as a skipped item rather than an error.
            _destinationTransferInformation.ProcessList.TryGetValue(process.Index, out var target);

            try
            {
                // Checked before any storage call, so a cancelled run touches nothing more and
                // lands in the cancellation handler, which sets the stop flag.
                _cancellationTokenSource.Token.ThrowIfCancellationRequested();

                if (process is ProcessFolder processFolder)
                {
                    if (target == null)
                    {
                        return new FolderProcessSucces { Skipped = true, Target = string.Empty };
                    }

                    storage.CreateDirectory(new DirectoryInformation(processFolder.DirectoryInformation, target));
                    return new FolderProcessSucces { Target = target };
                }

                var processFile = process as ProcessFile;
                if (target == null)
                {
                    // A skipped file still reports its source size, with the third argument true
                    // where a moved file passes false.
                    return new FileProcessSucces(string.Empty, processFile.FileInformation.Size, true);
                }

                _shortFileName = Path.GetFileName(target);
                // The target's parent folder is created first only when the destination asks for
                // path checks; otherwise the move relies on that folder already being there.
                if (_destinationTransferInformation.CheckForFilesPaths)
                {
                    storage.CreateFolderIfNotExists(storage.GetDirectoryName(target));
                }

                storage.MoveFile(processFile.FileInformation.FullPath, target);
                // The total grows only after MoveFile returns, so a failed move never counts
                // toward the reported bytes.
                _totalBytesMoved += processFile.FileInformation.Size;
                ReportProgress();

                return new FileProcessSucces(target, processFile.FileInformation.Size, false);
            }
            catch (OperationCanceledException operationCanceled)
            {
                _fatalExceptionOrCanceled = true;
                return process is ProcessFolder
                    ? new FolderProcessFailure { Target = target, Exception = operationCanceled, Message = operationCanceled.Message }
                    : new FileProcessFailure(target, 0, operationCanceled.Message, operationCanceled);
            }
            catch (Exception exception)
            {
                _logger.Error($"Moving to '{target}' failed: {exception.Message}");
                if (process is ProcessFolder)
                {
                    return new FolderProcessFailure { Target = target, Exception = exception, Message = exception.Message };
                }

                // Only a file failure classed as fatal access denial stops the loop; a folder
                // failure returns above without touching the flag.
                _fatalExceptionOrCanceled = IOLogic.GetFailureReasonByException(exception, false, out _, out _, target) == CopyFileFailureReason.AccessDeniedFatal;
                return new FileProcessFailure(target, 0, exception.Message, exception);
            }
        }
    }
}
