/*
 * Describes one file a copy job touched. It holds the source name, the destination file name and
 * full path, size, timestamps, hidden flag and hashes. For failed or non-copied outcomes it also
 * holds a reason and message. The constructors chain, so the shortest one fills both dates with
 * MinValue and the hashes with their default.
 */
using System;
using IBusinessLogic.Entities.Hash;
using Resources.Types;

namespace ExecutionLogging.Interfaces
{
    public class ProcessedFile
    {
        /// <summary>
        /// Leaves every property at its default, including ProcessDate.
        /// </summary>
        public ProcessedFile()
        {
        }

        public ProcessedFile(string fileNameSource, string fileNameDestination, long fileSize, DateTime creation, DateTime lastModification, bool hidden, HashValues hashValues)
        {
            FileNameSource = fileNameSource;
            // FullPathName keeps the destination as passed, while FileNameDestination is cut to
            // its last segment when non-blank. For example, D:\Dest\Clip\A001.mov keeps that full
            // path and gives A001.mov; a null or whitespace destination stays as is.
            FullPathName = fileNameDestination;
            FileNameDestination = fileNameDestination;
            if (!string.IsNullOrWhiteSpace(FileNameDestination))
            {
                FileNameDestination = System.IO.Path.GetFileName(fileNameDestination);
            }
            FileSize = fileSize;
            Creation = creation;
            LastModification = lastModification;
            Hidden = hidden;
            HashValues = hashValues;
            // Stamped with the UTC time at which the entry was constructed.
            ProcessDate = DateTime.UtcNow;
        }

        public ProcessedFile(string fileNameSource, string fileNameDestination, long fileSize, DateTime creation, DateTime lastModification, bool hidden, HashValues hashValues, CopyFileFailureReason failureReason, string errorMessage)
            : this(fileNameSource, fileNameDestination, fileSize, creation, lastModification, hidden, hashValues)
        {
            FailureReason = failureReason;
            ErrorMessage = errorMessage;
        }

        /// <summary>
        /// For outcomes without timestamps or hashes: dates become MinValue and HashValues takes
        /// its default.
        /// </summary>
        public ProcessedFile(string fileNameSource, string fileNameDestination, long fileSize, bool hidden, CopyFileFailureReason failureReason, string errorMessage)
            : this(fileNameSource, fileNameDestination, fileSize, DateTime.MinValue, DateTime.MinValue, hidden, default(HashValues), failureReason, errorMessage)
        {
        }

        /// <summary>
        /// Not assigned by any constructor; left for callers to number entries.
        /// </summary>
        public int Index { get; set; }
        public string FileNameSource { get; private set; }
        public string FileNameDestination { get; private set; }
        public long FileSize { get; private set; }
        public string FullPathName { get; private set; }
        public DateTime Creation { get; private set; }
        public DateTime LastModification { get; private set; }
        public bool Hidden { get; private set; }
        public DateTime ProcessDate { get; private set; }
        public HashValues HashValues { get; set; }
        /// <summary>
        /// Null for entries built without a reason; ProcessReport uses HasValue to pick out
        /// skipped-existing files.
        /// </summary>
        public CopyFileFailureReason? FailureReason { get; private set; }
        public string ErrorMessage { get; private set; }
    }
}
