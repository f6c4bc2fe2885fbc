/*
 * Declares the logger for checking files against an MHL record. The run is bracketed by Commence
 * and by Finish with a JobStatus, and it can be cancelled. There is one member per verification
 * outcome: could not verify, failed, missing, moved or renamed, added, verified and not verified.
 * Most outcome members take the measured hash, the file dates, and the expected hash and size.
 */
using System;
using System.Collections.Generic;
using Resources.Types;

namespace ExecutionLogging.Interfaces
{
    public interface IMhlVerificationExecutionLog
    {
        void Commence();

        void LogCanceled();

        void LogFileCouldNotBeVerifed(string sourceFileName, HashTypeEnum hashType, string hash, DateTime creationDate, DateTime modificationDate,
            string expectedHash, long expectedFileSize, VerificationFailureReason reason, string errorMessage);

        void LogFileVerificationFailure(string sourceFileName, HashTypeEnum hashType, string hash, DateTime creationDate, DateTime modificationDate,
            string expectedHash, long expectedFileSize, VerificationFailureReason reason, string errorMessage);

        void LogFileMissing(string sourceFileName, HashTypeEnum hashType, string hash, DateTime creationDate, DateTime modificationDate,
            string expectedHash, long expectedFileSize, VerificationFailureReason reason, string errorMessage);

        /// <summary>
        /// Also takes the name under which the moved or renamed file was found.
        /// </summary>
        void LogFileMovedOrRenamed(string sourceFileName, HashTypeEnum hashType, string hash, DateTime creation, DateTime modificationDate,
            string expectedHash, long expectedFileSize, string movedOrRenamedFileName);

        void LogFileAdded(string sourceFileName, HashTypeEnum hashType, string hash, DateTime creation, DateTime modificationDate,
            string expectedHash, long expectedFileSize);

        void LogFileVerified(string sourceFileName, HashTypeEnum hashType, string hash, DateTime creation, DateTime modificationDate,
            string expectedHash, long expectedFileSize);

        /// <summary>
        /// Takes no hash, dates or sizes, only the hash type, a reason and a message.
        /// </summary>
        void LogFileNotVerified(string sourceFileName, HashTypeEnum hashType, VerificationFailureReason reason, string errorMessage);

        /// <summary>
        /// Returns a string-to-string dictionary built from the final JobStatus.
        /// </summary>
        Dictionary<string, string> Finish(JobStatus status);
    }
}
