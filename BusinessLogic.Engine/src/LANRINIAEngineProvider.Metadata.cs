using System;
using System.Collections.Generic;
using System.Linq;
using IBusinessLogic.Entities.Job;
using IBusinessLogic.Entities.Plan;
using Resources.Types;
using OffShootSettings;
using FenleNex.Win.SharedDependencies.Utilities.Collection;

namespace BusinessLogic.Engine
{
    /// <summary>
    /// The media part of the engine: once a transfer has copied clips, a metadata and thumbnail
    /// job extracts each clip's metadata and stills for the reports.
    /// </summary>
    public partial class LANRINIAEngineProvider
    {
        private readonly List<IMetadataAndThumbnailJob> _metadataAndThumbnailJobs = new List<IMetadataAndThumbnailJob>();
        private readonly HashSet<ITransfer> _transfersWithMetadataAndThumbnailJob = new HashSet<ITransfer>();

        /// <summary>
        /// Installs the media engine; the user interface sets it.
        /// </summary>
        public Action InstallMediaEngineDelegate { get; set; }

        /// <summary>
        /// The metadata and thumbnail jobs that have not ended yet; the reports wait for them.
        /// </summary>
        public int MetadatAndThumbnailJobsInProgressCount
        {
            get
            {
                lock (_metadataAndThumbnailJobs)
                {
                    return _metadataAndThumbnailJobs.Count(job => job.Status.In(JobStatus.INITIAL, JobStatus.STARTED, JobStatus.EXECUTING));
                }
            }
        }

        /// <summary>
        /// Starts the metadata and thumbnail job of a transfer that copied clips, when the reports
        /// take media.
        /// </summary>
        private void StartMetadataAndThumbnailJob(ITransfer finishedTransfer)
        {
            if (!finishedTransfer.Status.In(JobStatus.Completed, JobStatus.COMPLETED_WITH_WARNINGS)
                || finishedTransfer.TransferGroup.Clips.Count == 0
                || string.IsNullOrEmpty(finishedTransfer.TransferLogJson)
                || !SettingProvider.Instance.GetValue<bool>("ReportingMedia"))
            {
                return;
            }

            IPlan plan;
            lock (_transfersLock)
            {
                // A transfer tells of its end more than once: one job for it.
                if (!_transfersWithMetadataAndThumbnailJob.Add(finishedTransfer))
                {
                    return;
                }
                plan = _plans.FirstOrDefault(candidate => candidate.Jobs.Contains(finishedTransfer as IJob));
            }

            var job = plan?.CreateMetadaAndThumbnailJob(finishedTransfer);
            if (job == null)
            {
                return;
            }

            lock (_metadataAndThumbnailJobs)
            {
                _metadataAndThumbnailJobs.Add(job);
            }
            StartJob(job);
        }
    }
}
