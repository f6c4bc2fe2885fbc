/*
 * Records one file's MHL verification result: the measured hash and dates, the expected hash and
 * size, an optional new name for moved or renamed files, and a failure reason with its message.
 * Every constructor runs the parameterless one first, so ProcessDate is always the UTC
 * construction time.
 */
using System;
using Resources.Types;

namespace ExecutionLogging.Interfaces
{
    public class ProcessedMhlVerificationFile
    {

        public int Index { get; set; }
        public DateTime ProcessDate { get; private set; }
        public string FileNameSource { get; private set; }
        public HashTypeEnum HashType { get; private set; }
        public string Hash { get; private set; }
        public DateTime CreationDate { get; private set; }
        public DateTime LastModificationDate { get; private set; }
        public string ExpectedHash { get; private set; }
        /// <summary>
        /// Publicly settable, unlike the other recorded values.
        /// </summary>
        public long ExpectedFileSize { get; set; }
        public string MovedOrRenamedFileNameSource { get; private set; }
        public VerificationFailureReason? FailureReason { get; private set; }
        public string ErrorMessage { get; private set; }

        public ProcessedMhlVerificationFile()
        {
            ProcessDate = DateTime.UtcNow;
        }

        /// <summary>
        /// movedOrRenamedFileName defaults to null, for outcomes other than a move or rename.
        /// </summary>
        public ProcessedMhlVerificationFile(string fileNameSource, HashTypeEnum hashType, string hash, DateTime creationDate, DateTime lastModification, string expectedHash, long expectedFileSize, string movedOrRenamedFileName = null) : this()
        {
            FileNameSource = fileNameSource;
            HashType = hashType;
            Hash = hash;
            CreationDate = creationDate;
            LastModificationDate = lastModification;
            ExpectedHash = expectedHash;
            ExpectedFileSize = expectedFileSize;
            MovedOrRenamedFileNameSource = movedOrRenamedFileName;
        }

        /// <summary>
        /// For files that were not verified at all. Hash, dates and expected values stay at their
        /// defaults, so ExpectedFileSize is 0.
        /// </summary>
        public ProcessedMhlVerificationFile(string fileNameSource, HashTypeEnum hashType, VerificationFailureReason failureReason, string errorMessage)
            :this()
        {
            FileNameSource = fileNameSource;
            HashType = hashType;
            FailureReason = failureReason;
            ErrorMessage = errorMessage;
        }

        /// <summary>
        /// Passes null as the moved or renamed name, then adds the reason and message on top of the
        /// hash and size data.
        /// </summary>
        public ProcessedMhlVerificationFile(string fileNameSource, HashTypeEnum hashType, string hash, DateTime creationDate, DateTime lastModification, string expectedHash, long expectedFileSize, VerificationFailureReason failureReason, string errorMessage)
            : this(fileNameSource, hashType, hash, creationDate, lastModification, expectedHash, expectedFileSize, null)
        {
            FailureReason = failureReason;
            ErrorMessage = errorMessage;
        }
    }
}
