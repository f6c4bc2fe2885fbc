/*
 * Holds what a copy-job report needs. The constructor takes the source and destination identity
 * and paths from the nodes. It also copies the workflow's hash types, checkpoint settings, preset
 * name and review values. The file and folder lists start empty, for a logger to fill one entry
 * per outcome. Counts and byte totals are recomputed on each read by filtering Files and
 * SkippedFiles on the hidden flag and the failure reason. Started, Finished and Status stay
 * publicly writable, so the run can be timed and marked as it goes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IBusinessLogic.Entities;
using IBusinessLogic.Entities.Nodes;
using IBusinessLogic.Entities.Review;
using OffShootSettings;
using Resources;
using Resources.Types;

namespace ExecutionLogging.Interfaces
{
    public class ProcessReport
    {
        public ProcessReport(SourceNode sourceNode, DestinationNode destinationNode, Guid transferGroupId, Guid originalSourceId)
        {
            // A null or empty Paths array, or a null, empty or whitespace destination path, throws
            // before any list is created.
            if (sourceNode.Paths == null || sourceNode.Paths.Length == 0)
            {
                throw new ArgumentNullException("Sources is not set");
            }

            if (string.IsNullOrWhiteSpace(
                destinationNode.Path))
            {
                throw new ArgumentNullException("Destination is null or not set");
            }

            Files = new List<ProcessedFile>();
            SkippedFiles = new List<ProcessedFile>();
            FilteredFiles = new List<ProcessedFile>();
            NotTransferredFiles = new List<ProcessedFile>();
            CouldNotTransferFiles = new List<ProcessedFile>();
            FilteredFolders = new List<string>();
            MissingFolders = new List<string>();
            MissingFiles = new List<string>();
            ModifiedFiles = new List<string>();
            FailedVerificationFiles = new List<ProcessedFile>();
            Started = DateTime.MinValue;
            Finished = DateTime.MinValue;
            TransferGroupId = transferGroupId;
            // An empty originalSourceId falls back to the source node's own Identifier.
            SourceId = originalSourceId == Guid.Empty ? sourceNode.Identifier : originalSourceId;
            Sources = sourceNode.Paths;
            // Finds the longest character prefix shared by all sources by walking the first path
            // in sorted order while every path has the same character at that index. For example,
            // D:\Card\A001 and D:\Card\A002 give D:\Card\A00, so the result can end partway
            // through a name.
            CommonSourcePath = new string(Sources
                .OrderBy(s => s)
                .Select(
                    item => item.TakeWhile((c, index) => Sources.All(
                        s => s[index] == c)))
                .FirstOrDefault().ToArray());
            SourceVolume = sourceNode.Storage.VolumeName;
            Destination = destinationNode.Path;
            DestinationVolume = destinationNode.Storage.VolumeName;
            Status = ReportStatus.SUCCESS;
            // The primary workflow hash type comes first, then any legacy checksums.
            HashTypes = AddHashTypes(sourceNode);
            CheckpointEnabled = sourceNode.WorkFlow.CheckpointEnabled;
            CheckpointMode = sourceNode.WorkFlow.CheckpointMode;
            PresetName = sourceNode.WorkFlow.Name;
            SourceReviewFields = ReviewHelper.ReviewCollectionToDictionary(sourceNode.WorkFlow.SourceReview);
            // Only when the review fields hold the source-name key (VAR_SOURCENAME with its braces
            // trimmed) with an empty value is that value filled from the cascading or display
            // label.
            if (SourceReviewFields != null && SourceReviewFields.TryGetValue(SettingProvider.Instance.VAR_SOURCENAME.Trim('{', '}'), out string sourceName) && string.IsNullOrEmpty(sourceName))
            {
                SourceReviewFields[SettingProvider.Instance.VAR_SOURCENAME.Trim('{', '}')] = sourceNode.CascadingSourceLabel ?? sourceNode.DisplayLabel;
            }
            ClipReviewValues = sourceNode.WorkFlow.ClipReviewValues;
        }

        /// <summary>
        /// Returns an empty array when the workflow hash type is NONE, even if legacy checksums are
        /// set. Otherwise the primary type comes first, followed by the legacy types in their
        /// stored order.
        /// </summary>
        private HashTypeEnum[] AddHashTypes(SourceNode sourceNode)
        {
            var ht = new List<HashTypeEnum>();

            if (!Equals(sourceNode.WorkFlow.HashType, HashTypeEnum.NONE))
            {
                ht.Add(sourceNode.WorkFlow.HashType);

                if (sourceNode.WorkFlow.LegacyChecksums != null &&
                    sourceNode.WorkFlow.LegacyChecksums.Count > 0)
                {
                    ht.AddRange(sourceNode.WorkFlow.LegacyChecksums);
                }
            }

            return ht.ToArray();
        }

        public Guid TransferGroupId { get; private set; }
        public Guid SourceId { get; private set; }


        public string Destination { get; private set; }
        public string DestinationVolume { get; private set; }
        public ReportStatus Status { get; set; }

        /// <summary>
        /// Zero until Started and Finished are both set; negative if only Started is set.
        /// </summary>
        public TimeSpan Duration
        {
            get { return Finished.Subtract(Started); }
        }

        public IList<ProcessedFile> Files { get; private set; }
        public IList<ProcessedFile> FailedVerificationFiles { get; private set; }
        public IList<ProcessedFile> SkippedFiles { get; private set; }
        public IList<ProcessedFile> FilteredFiles { get; private set; }
        public IList<ProcessedFile> NotTransferredFiles { get; private set; }
        public IList<ProcessedFile> CouldNotTransferFiles { get; private set; }
        public IList<string> FilteredFolders { get; private set; }
        public IList<string> MissingFolders { get; private set; }
        public IList<string> MissingFiles { get; private set; }
        public IList<string> ModifiedFiles { get; private set; }
        /// <summary>
        /// Counts hidden and visible transferred files alike.
        /// </summary>
        public long TransferredFileCount => Files.Count;

        public long SkippedExistingCount => SkippedExistingFileCount + SkippedExistingHiddenFileCount;

        /// <summary>
        /// Entries with a FailureReason are excluded, so only files skipped because they already
        /// existed count. Example: a visible skip with no reason, a hidden skip with no reason and
        /// a visible skip with a reason give 1 here, 1 hidden and 2 in total.
        /// </summary>
        public long SkippedExistingFileCount
        {
            get
            {
                return SkippedFiles.Where(skipped => !skipped.Hidden && !skipped.FailureReason.HasValue)
                    .Count();
            }
        }

        public long SkippedExistingHiddenFileCount
        {
            get
            {
                return SkippedFiles.Where(skipped => skipped.Hidden && !skipped.FailureReason.HasValue)
                    .Count();
            }
        }

        public DateTime Finished { get; set; }
        public string[] Sources { get; private set; }
        public string CommonSourcePath { get; private set; }
        public string SourceVolume { get; private set; }
        public DateTime Started { get; set; }

        /// <summary>
        /// Splitting by Hidden and adding back equals the FileSize sum over all of Files.
        /// </summary>
        public long TotalNumberOfBytesTransferred
        {
            get { return TotalNumberOfBytesVisibleFiles + TotalNumberOfBytesHiddenFiles; }
        }

        /// <summary>
        /// Unlike the skipped counts, these byte totals include skipped entries that carry a
        /// FailureReason.
        /// </summary>
        public long TotalNumberOfBytesSkipped
        {
            get { return TotalNumberOfBytesVisibleSkippedFiles + TotalNumberOfBytesHiddenSkippedFiles; }
        }

        public long TotalNumberOfBytesVisibleFiles
        {
            get { return Files.Where(file => !file.Hidden).Sum(file => file.FileSize); }
        }

        public long TotalNumberOfBytesVisibleSkippedFiles
        {
            get
            {
                return SkippedFiles.Where(file => !file.Hidden)
                    .Sum(file => file.FileSize);
            }
        }

        public long TotalNumberOfBytesHiddenFiles
        {
            get { return Files.Where(file => file.Hidden).Sum(file => file.FileSize); }
        }

        public long TotalNumberOfBytesHiddenSkippedFiles
        {
            get
            {
                return SkippedFiles.Where(file => file.Hidden)
                    .Sum(file => file.FileSize);
            }
        }

        public HashTypeEnum[] HashTypes { get; private set; }
        public bool CheckpointEnabled { get; private set; }
        public CheckpointMode CheckpointMode { get; private set; }
        public string PresetName { get; private set; }
        public Dictionary<string, string> SourceReviewFields { get; private set; }
        public Dictionary<string, Dictionary<string, string>> ClipReviewValues { get; private set; }
    }
}
