using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ExecutionLogic.Job;
using IBusinessLogic.Entities.Job;
using IBusinessLogic.Entities.Nodes;
using IBusinessLogic.Entities.Storage;
using Resources.Types;
using FenleNex.Win.SharedDependencies.Utilities.Collection;
using FenleNex.Win.SharedDependencies.Utilities.ExtendedClasses;

namespace BusinessLogic.Engine
{
    /// <summary>
    /// What the app and its automation ask of the engine besides transfers: MHL verification of
    /// found or named manifests, running an ended transfer again, hiding storage and the media
    /// engine's installer.
    /// </summary>
    public partial class LANRINIAEngineProvider
    {
        private const string ASC_MHL_FOLDER = "ascmhl";

        /// <summary>
        /// How the app installs the media engine, handed over at start.
        /// </summary>
        public Action InstallMediaEngineDelegate { get; set; }

        /// <summary>
        /// The metadata and thumbnail jobs that have not ended; a report waits for them.
        /// </summary>
        public int MetadatAndThumbnailJobsInProgressCount => Transfers.OfType<IMetadataAndThumbnailJob>()
            .Count(job => job.Status.In(JobStatus.INITIAL, JobStatus.STARTED, JobStatus.EXECUTING, JobStatus.PAUSED, JobStatus.CANCELING));

        #region MHL verification

        /// <summary>
        /// The MHL manifests under the paths: legacy ones (*.mhl outside an ascmhl folder) and one
        /// manifest of each ascmhl folder (its chain is what gets verified).
        /// </summary>
        public Task<(List<string> legacyMhlFiles, List<string> ascMhlFiles)> FindMhlFiles(string[] paths)
        {
            return Task.Run(() =>
            {
                var legacyMhlFiles = new List<string>();
                var ascMhlFiles = new List<string>();
                foreach (var mhlFile in paths.Where(Directory.Exists).SelectMany(path => EnumerateMhlFiles(path)).Distinct())
                {
                    if (Path.GetFileName(Path.GetDirectoryName(mhlFile)) == ASC_MHL_FOLDER)
                    {
                        if (!ascMhlFiles.Any(ascMhlFile => Path.GetDirectoryName(ascMhlFile) == Path.GetDirectoryName(mhlFile)))
                            ascMhlFiles.Add(mhlFile);
                    }
                    else
                    {
                        legacyMhlFiles.Add(mhlFile);
                    }
                }

                return (legacyMhlFiles, ascMhlFiles);
            });
        }

        private static IEnumerable<string> EnumerateMhlFiles(string path)
        {
            try
            {
                return Directory.EnumerateFiles(path, "*.mhl", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true }).ToList();
            }
            catch (Exception ex)
            {
                _logger.Error($"Could not search {path} for MHL files: {ex.Message}");
                return Enumerable.Empty<string>();
            }
        }

        /// <summary>
        /// Verifies the found manifests against the node's storage, one verification job each.
        /// </summary>
        public void MhlVerification(List<string> legacyMhlFiles, List<string> ascMhlFiles, Node node)
        {
            foreach (var mhlFile in legacyMhlFiles.Concat(ascMhlFiles))
            {
                var mhlDetails = MhlVerificationJob.GetMhlDetails(mhlFile);
                StartMhlVerification((mhlDetails.nextFileToProcess, mhlDetails.sourceFolderToProcess, mhlDetails.isAsc), node);
            }
        }

        /// <summary>
        /// Verifies one manifest (as MhlVerificationJob.GetMhlDetails gives it: the manifest or
        /// chain, the folder it covers, whether it is ASC) on the connected storage that holds it.
        /// </summary>
        public void MhlVerification((string file, string source, bool isAscMhl) mhlDetails)
        {
            var storage = ConnectedStorage
                .Where(connected => !string.IsNullOrEmpty(connected.RootPath) && mhlDetails.source.StartsWith(connected.RootPath, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(connected => connected.RootPath.Length)
                .FirstOrDefault();
            if (storage == null)
            {
                _logger.Error($"No connected storage holds {mhlDetails.file}");
                return;
            }

            StartMhlVerification(mhlDetails, new Node(storage, new[] { mhlDetails.source }));
        }

        private void StartMhlVerification((string, string, bool) mhlDetails, Node node)
        {
            var job = new MhlVerificationJob(mhlDetails, node);
            lock (_transfersLock)
            {
                job.ExecutionEvent += Job_ExecutionEvent;
                Transfers.Add(job);
            }

            NotifyPropertyChanged(nameof(TransfersInInstanceCount));
            StartJob(job);
        }

        #endregion

        #region Restart

        /// <summary>
        /// Runs an ended transfer again between the same source and destination: the ended one is
        /// taken off the list and the pair is transferred anew. False when there is no such
        /// transfer, it can not restart, or its source or destination is no longer in the lists.
        /// </summary>
        public bool RestartTransfer(Guid identifier)
        {
            ITransfer transfer;
            lock (_transfersLock)
            {
                transfer = Transfers.OfType<ITransfer>().FirstOrDefault(job => job.Identifier == identifier);
                if (transfer == null || !transfer.RestartPossible
                    || !Sources.Any(source => source.Identifier == transfer.SourceNode.Identifier)
                    || !Destinations.Any(destination => destination.Identifier == transfer.DestinationNode.Identifier))
                {
                    return false;
                }

                Transfers.Remove(transfer);
            }

            Transfer(new List<Guid> { identifier });
            return Transfers.OfType<ITransfer>().Any(job => job.Identifier == identifier);
        }

        #endregion

        #region Hidden storage

        /// <summary>
        /// The storage the user hid from the unused disks, for this session.
        /// </summary>
        public AsyncObservableCollection<IStorage> HiddenStorage { get; } = new AsyncObservableCollection<IStorage>();

        /// <summary>
        /// Takes the storage's node off the unused disks until it is shown again.
        /// </summary>
        public void HideStorage(IStorage storage)
        {
            if (storage == null || HiddenStorage.Contains(storage))
                return;

            HiddenStorage.Add(storage);
            foreach (var node in Unused.Where(node => node.Storage == storage).ToList())
            {
                RemoveNodeFromLists(node);
            }
        }

        /// <summary>
        /// Puts a hidden storage back among the unused disks.
        /// </summary>
        public void ShowStorage(IStorage storage)
        {
            if (storage == null || !HiddenStorage.Remove(storage))
                return;

            if (ConnectedStorage.Contains(storage))
            {
                AddNodeToList(Unused, new Node(storage, new[] { storage.Name }));
            }
        }

        #endregion
    }
}
