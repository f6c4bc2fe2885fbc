/*
 * Collects the results of one MHL verification run in a separate list per outcome, with start and
 * finish times, a status and a hash type. Duration and TotalNumberOfBytes are recomputed from
 * those values on every read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Resources.Types;

namespace ExecutionLogging.Interfaces
{
    public class ProcessMhlVerificationReport
    {
        public IList<ProcessedMhlVerificationFile> CouldNotVerifyFiles { get; private set; }
        public IList<ProcessedMhlVerificationFile> FailedVerificationFiles { get; private set; }
        public IList<ProcessedMhlVerificationFile> MissingFiles { get; private set; }
        public IList<ProcessedMhlVerificationFile> MovedOrRenamedFiles { get; private set; }
        public IList<ProcessedMhlVerificationFile> AddedFiles { get; private set; }
        public IList<ProcessedMhlVerificationFile> Files { get; private set; }
        public IList<ProcessedMhlVerificationFile> NotVerifiedFiles { get; private set; }
        public ReportStatus Status { get; set; }
        public DateTime Started { get; set; }

        public DateTime Finished { get; set; }

        public HashTypeEnum HashType { get; private set; }

        /// <summary>
        /// Zero while both times are still MinValue.
        /// </summary>
        public TimeSpan Duration
        {
            get { return Finished.Subtract(Started); }
        }
        /// <summary>
        /// Sums ExpectedFileSize over the failed, moved or renamed, added and Files lists only;
        /// could-not-verify, missing and not-verified entries are left out. For example, a 10-byte
        /// failed file and a 5-byte added file give 15.
        /// </summary>
        public long TotalNumberOfBytes
        {
            get
            {
                return FailedVerificationFiles.Sum(file => file.ExpectedFileSize) +
                    MovedOrRenamedFiles.Sum(file => file.ExpectedFileSize) +
                    AddedFiles.Sum(file => file.ExpectedFileSize) +
                    Files.Sum(file => file.ExpectedFileSize);
            }
        }

        public ProcessMhlVerificationReport(string mhlFilePath)
        {
            FailedVerificationFiles = new List<ProcessedMhlVerificationFile>();
            CouldNotVerifyFiles = new List<ProcessedMhlVerificationFile>();
            MissingFiles = new List<ProcessedMhlVerificationFile>();
            MovedOrRenamedFiles = new List<ProcessedMhlVerificationFile>();
            AddedFiles = new List<ProcessedMhlVerificationFile>();
            Files = new List<ProcessedMhlVerificationFile>();
            NotVerifiedFiles = new List<ProcessedMhlVerificationFile>();
            // Both times start at MinValue, so Duration reads zero until a caller sets them.
            Started = DateTime.MinValue;
            Finished = DateTime.MinValue;
            // Starts as SUCCESS; only an external caller can change it through the public setter.
            Status = ReportStatus.SUCCESS;
        }
    }
}
