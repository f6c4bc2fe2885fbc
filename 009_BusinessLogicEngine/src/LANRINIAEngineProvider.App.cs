using System;
using System.Collections.Generic;
using System.Linq;
using IBusinessLogic.Entities.Job;
using IBusinessLogic.Entities.Nodes;
using IBusinessLogic.Entities.Storage;
using Resources.Types;
using FenleNex.Win.SharedDependencies.Utilities.Collection;
using FenleNex.Win.SharedDependencies.Utilities.ExtendedClasses;

namespace BusinessLogic.Engine
{
    /// <summary>
    /// What the app and its automation ask of the engine besides transfers and MHL verification:
    /// running an ended transfer again, hiding storage and the media engine's installer.
    /// </summary>
    public partial class LANRINIAEngineProvider
    {
        /// <summary>
        /// How the app installs the media engine, handed over at start.
        /// </summary>
        public Action InstallMediaEngineDelegate { get; set; }

        /// <summary>
        /// The metadata and thumbnail jobs that have not ended; a report waits for them.
        /// </summary>
        public int MetadatAndThumbnailJobsInProgressCount => Transfers.OfType<IMetadataAndThumbnailJob>()
            .Count(job => job.Status.In(JobStatus.INITIAL, JobStatus.STARTED, JobStatus.EXECUTING, JobStatus.PAUSED, JobStatus.CANCELING));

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
