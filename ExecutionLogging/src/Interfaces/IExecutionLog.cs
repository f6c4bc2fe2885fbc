/*
 * Declares the logging contract for a copy job. It has members to start and finish a run, one Log
 * member for each outcome a source file or folder can have, and a warning summary with its counts.
 * A ProcessReport property exposes the accumulated results. Outcome members carry the source and
 * destination names, the hidden flag, UTC timestamps, a byte count and HashValues. Failure and
 * warning members add a CopyFileFailureReason and an error message.
 */
using System;
using System.Collections.Generic;
using IBusinessLogic.Entities;
using IBusinessLogic.Entities.Hash;
using OffShootSettings;
using Resources.Types;
using FenleNex.Win.SharedDependencies.HermesController.DirectoryParser;

namespace ExecutionLogging.Interfaces
{
    public interface IExecutionLog
    {
        void Commence();

        /// <summary>
        /// Takes the destination root, the MHL scope set, the parsed clips and the final JobStatus,
        /// and returns a string-to-string dictionary.
        /// </summary>
        Dictionary<string, string> Finish(string destinationRootFolder, HashSet<string> ascmhlScopes, List<HermesParsedClip> clips, JobStatus status);
        /// <summary>
        /// Returns the warning text and passes back, through the out parameters, the counts of
        /// missing folders, missing files and modified files.
        /// </summary>
        string GetWarningLog(out int missingFolderCount, out int missingFileCount, out int modifiedFileCount);
        /// <summary>
        /// Retry is optional and false when omitted; the failure and warning members below have the
        /// same flag.
        /// </summary>
        void LogFileExecutionSuccess(string sourceFileName, bool hidden, DateTime creationTimeUtc,
            DateTime lastWriteTimeUtc, string destinationFileName, long bytesProcessed, HashValues hashValues, bool Retry = false);

        /// <summary>
        /// Takes the source file size instead of a processed byte count, and no hashes.
        /// </summary>
        void LogSkippedExisting(string sourceFileName, bool hidden, DateTime creationTimeUtc, DateTime lastWriteTimeUtc, string destinationFileName, long sourceFileSize);
        /// <summary>
        /// Takes only a path, the hidden flag, a reason and a message, with no timestamps or
        /// hashes.
        /// </summary>
        void LogSkipped(string sourcePath, bool hidden, CopyFileFailureReason reason, string errorMessage);

        /// <summary>
        /// Marked Obsolete, so every call compiles with a warning.
        /// </summary>
        [Obsolete]
        void LogFilteredFile(string sourceFileName, long sourceFileSize, bool hidden);
        void LogFilteredFolder(string sourcePath);

        /// <summary>
        /// This member and the three after it share one parameter list and differ only by transfer
        /// or verification and by failure or warning.
        /// </summary>
        void LogFileTransferFailure(string sourceFileName, bool hidden, DateTime creationTimeUtc,
            DateTime lastWriteTimeUtc, string destinationFileName, long bytesProcessed, HashValues hashValues, CopyFileFailureReason executionFailure, string errorMessage, bool Retry = false);

        void LogFileVerificationFailure(string sourceFileName, bool hidden, DateTime creationTimeUtc,
            DateTime lastWriteTimeUtc, string destinationFileName, long bytesProcessed, HashValues hashValues, CopyFileFailureReason executionFailure, string errorMessage, bool Retry = false);

        void LogFileTransferWarning(string sourceFileName, bool hidden, DateTime creationTimeUtc,
            DateTime lastWriteTimeUtc, string destinationFileName, long bytesProcessed, HashValues hashValues, CopyFileFailureReason executionFailure, string errorMessage, bool Retry = false);

        void LogFileVerificationWarning(string sourceFileName, bool hidden, DateTime creationTimeUtc,
            DateTime lastWriteTimeUtc, string destinationFileName, long bytesProcessed, HashValues hashValues, CopyFileFailureReason executionFailure, string errorMessage, bool Retry = false);

        void LogNotTransferred(string sourceFileName, long fileSize, bool hidden, string destinationFileName);
        void LogFailure();
        void LogCanceled();
        /// <summary>
        /// Each of these three members takes a single path; GetWarningLog reports counts for the
        /// same three kinds.
        /// </summary>
        void LogMissingFolder(string missingFolder);
        void LogMissingFile(string missingFile);
        void LogModifiedFile(string modifiedFile);
        /// <summary>
        /// Read-only here; callers get the report object but cannot replace it.
        /// </summary>
        ProcessReport ProcessReport { get; }
    }
}
