using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IBusinessLogic.Entities.Job;
using IBusinessLogic.Entities.Nodes;
using IBusinessLogic.Entities.Storage;
using IBusinessLogic.Exceptions;
using OffShootSettings;
using Resources.Types;
using FenleNex.Win.SharedDependencies.Utilities.Collection;
using FenleNex.Win.SharedDependencies.Utilities.ExtendedClasses;
using FenleNex.Win.SharedDependencies.Utilities.FileSystem;

namespace BusinessLogic.Engine
{
    /// <summary>
    /// What the settings dialog's automatic options do: a connected drive's sources and
    /// destination are added, a source whose transfers went well is ejected, and transfers start
    /// as the queuing allows.
    /// </summary>
    public partial class LANRINIAEngineProvider
    {
        #region Auto source and destination

        /// <summary>
        /// A drive that marks itself as auto destination (its HedgeEnabled file) becomes a
        /// destination at its selected path; the folders the auto source patterns name, and the
        /// recent source folders found on it, become sources as a drop makes them.
        /// </summary>
        private void AddAutoNodes(Node driveNode)
        {
            var drive = driveNode.Storage;
            if (SettingProvider.Instance.GetValue<bool>("AutoDestinationEnabled") && drive.HedgeEnabled.AutoDestinationEnabled)
            {
                AddAutoNode(Destinations, driveNode, new[] { drive.GetFullPath(drive.HedgeEnabled.SelectedPath ?? string.Empty) }, false);
            }

            var sources = new List<string>();
            if (SettingProvider.Instance.GetValue<bool>("AutoSourceEnabled"))
            {
                sources.AddRange(AutoSourceFolders(drive));
            }
            if (SettingProvider.Instance.GetValue<bool>("AutoSourceRecentEnabled"))
            {
                sources.AddRange(SettingProvider.Instance.RecentSources.Select(drive.GetFullPath).Where(Directory.Exists));
            }
            AddAutoNode(Sources, driveNode, sources.Distinct().ToArray(), SettingProvider.Instance.GetValue<AddSourceMode>("AddSourceMode") == AddSourceMode.INDEPENDENT);
        }

        /// <summary>
        /// Each ';'-separated pattern names the volume, then the folders below its root, '\'
        /// between them and '*' a wildcard in each name: UNTITLED\DCIM is the DCIM folder of a
        /// volume named UNTITLED, A*_* the whole of a volume so named.
        /// </summary>
        private static IEnumerable<string> AutoSourceFolders(IStorage drive)
        {
            var options = new EnumerationOptions { MatchCasing = MatchCasing.CaseInsensitive };
            foreach (var names in SettingProvider.Instance.GetValue<string>("AutoSourceSearchPattern")
                .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(pattern => pattern.Split('\\')))
            {
                if (drive.VolumeName.MatchesSearchPattern(drive.Name, drive.VolumeName, names[0]))
                {
                    foreach (var folder in names.Skip(1).Aggregate((IEnumerable<string>)new[] { drive.Name },
                        (parents, name) => parents.SelectMany(parent => Directory.EnumerateDirectories(parent, name, options))))
                    {
                        yield return folder;
                    }
                }
            }
        }

        /// <summary>
        /// The drive's own node when a path is its root, else nodes of the paths.
        /// </summary>
        private void AddAutoNode(AsyncObservableCollection<Node> nodeList, Node driveNode, string[] paths, bool uncollection)
        {
            try
            {
                if (paths.Contains(driveNode.Storage.Name))
                {
                    HandleDroppedNode(nodeList, driveNode, null);
                }
                else if (paths.Length > 0)
                {
                    HandleDroppedNode(nodeList, null, paths, uncollection);
                }
            }
            catch (InvalidNodeException exception)
            {
                _logger.Warn($"{string.Join(", ", paths)} not added automatically: {exception.Reason}");
            }
        }

        #endregion

        #region Auto eject

        /// <summary>
        /// Ejects the source's drive once every transfer from that drive has completed.
        /// </summary>
        private void AutoEject(Node source)
        {
            if (source != null && source.Storage.IsEjectable && SettingProvider.Instance.GetValue<bool>("AutoEjectEnabled")
                && Transfers.OfType<ITransfer>().Where(transfer => transfer.SourceNode.Storage == source.Storage)
                    .All(transfer => transfer.Status.In(JobStatus.Completed, JobStatus.COMPLETED_WITH_WARNINGS)))
            {
                source.Storage.Eject();
            }
        }

        #endregion

        #region Queuing

        /// <summary>
        /// Whether the queuing lets the transfer start beside the transfers that run: any
        /// (ALLSOURCES), those of its source (SINGLESOURCE), those to its destination
        /// (SINGLEDESTINATION) or none (SINGLETRANSFER).
        /// </summary>
        private bool QueuingAllows(ITransfer transfer)
        {
            var running = Transfers.OfType<ITransfer>().Where(other => other != transfer && IsRunning(other)).ToList();
            return SettingProvider.Instance.GetValue<QueuingType>("Queuing") switch
            {
                QueuingType.SINGLESOURCE => running.All(other => other.SourceNode.Identifier == transfer.SourceNode.Identifier),
                QueuingType.SINGLEDESTINATION => running.All(other => other.DestinationNode.Identifier == transfer.DestinationNode.Identifier),
                QueuingType.SINGLETRANSFER => running.Count == 0,
                _ => true
            };
        }

        /// <summary>
        /// A transfer that has started (it is no longer planned only) and not ended yet.
        /// </summary>
        private static bool IsRunning(ITransfer transfer)
        {
            return transfer.EndTime == null && transfer.Status != JobStatus.None;
        }

        /// <summary>
        /// A chained transfer waits for the transfer that fills its source, a queued one until the
        /// queuing lets it start.
        /// </summary>
        private bool MayStart(ITransfer transfer)
        {
            return !Transfers.OfType<ITransfer>().Any(feeding => feeding.Identifier == transfer.TransferGroup.CascadingId && feeding.EndTime == null)
                && QueuingAllows(transfer);
        }

        /// <summary>
        /// Starts the waiting transfers, in their order, that may start now.
        /// </summary>
        private void StartQueuedTransfers()
        {
            lock (_transfersLock)
            {
                StartJobs(Transfers.OfType<ITransfer>().Where(transfer => transfer.Status == JobStatus.None).ToList().Where(MayStart));
            }
        }

        #endregion
    }
}
