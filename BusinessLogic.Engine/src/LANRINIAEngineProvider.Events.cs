/*
 * Turns engine state into event-log notifications: added transfers grouped by their transfer
 * group, disks that are connected or removed, and disks changing between busy and idle.
 * DiskInformationOf builds the volume-name and root-path record that every disk event starts from.
 * UpdateDiskBusyStates keeps the busy-disk set between calls, so each call reports only what
 * changed since the previous one. It takes its transfer snapshot and replaces the set under one
 * lock, then raises the events after releasing it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EventLogging;
using EventLogging.Interfaces;
using ExecutionLogic.Job;
using IBusinessLogic.Entities.Job;
using IBusinessLogic.Entities.Storage;
using Resources.Types;
using FenleNex.Win.SharedDependencies.Utilities.Collection;

namespace BusinessLogic.Engine
{
    /// <summary>
    /// The script events of the engine: the disks that come and go, the transfers it adds, and
    /// the disks that become busy or idle with its transfers.
    /// </summary>
    public partial class LANRINIAEngineProvider
    {
        #region Script events

        /// <summary>
        /// Disks used by a running transfer as of the last UpdateDiskBusyStates call; it is read
        /// and replaced only under its own lock.
        /// </summary>
        private readonly HashSet<IStorage> _busyStorages = new HashSet<IStorage>();

        private static void RaiseTransfersAdded(List<IJob> jobs)
        {
            // Jobs that are not transfers are dropped, and no event is raised when none remain.
            var transfers = jobs.OfType<ITransfer>().ToList();
            if (transfers.Count == 0)
            {
                return;
            }

            // The whole batch is reported as MOVE if any transfer belongs to a move job, otherwise
            // as Copy. For example, two transfers of one move group and one of a copy group give
            // MOVE with two groups.
            EventLogsProvider.Instance.TransfersAdded(
                transfers.Any(transfer => transfer.TransferGroup is MoveJob) ? TransferType.MOVE : TransferType.Copy,
                transfers.GroupBy(transfer => transfer.TransferGroup).Select(group => new TransferGroupInformation
                {
                    Id = group.Key.Identifier,
                    SourcePaths = group.Key.SourceNode.Paths,
                    SourceLabel = group.Key.SourceNode.DisplayLabel,
                    Transfers = group.Select(transfer => new TransferInformation
                    {
                        Id = transfer.Identifier,
                        SourcePaths = transfer.SourceNode.Paths,
                        SourceLabel = transfer.SourceNode.DisplayLabel,
                        DestinationPath = transfer.FinalDestinationRoot
                    }).ToArray()
                }).ToArray(),
                DateTime.Now);
        }

        /// <summary>
        /// A disk that the drive detector finds connected.
        /// </summary>
        private void RaiseDiskAdded(IStorage drive)
        {
            var information = DiskInformationOf(drive);
            information.DiskSize = drive.TotalBytesSize;
            information.AvailableDiskSpace = drive.BytesAvailable;
            information.MountedAt = DateTime.Now;
            // Unlike removal, the added event also carries the size, free space, mount time and
            // hidden flag.
            information.Hidden = IsStorageHidden(drive);
            EventLogsProvider.Instance.DiskAdded(information);
        }

        private static void RaiseDiskRemoved(IStorage drive)
        {
            EventLogsProvider.Instance.DiskRemoved(DiskInformationOf(drive));
        }

        private static DiskInformation DiskInformationOf(IStorage storage)
        {
            return new DiskInformation { Title = storage.VolumeName, RootFilePath = storage.RootPath };
        }

        /// <summary>
        /// A disk is busy while a started transfer reads or writes it; each change of that is told,
        /// and so is the moment the last busy disk goes idle.
        /// </summary>
        private void UpdateDiskBusyStates()
        {
            List<ITransfer> transfers;
            HashSet<IStorage> busy;
            List<IStorage> nowBusy, nowIdle;
            lock (_busyStorages)
            {
                transfers = Transfers.OfType<ITransfer>().ToList();
                // A disk is busy if it is the source or destination storage of any transfer that
                // IsRunning accepts. The hash set keeps a disk that is both source and destination
                // only once.
                busy = transfers.Where(IsRunning)
                    .SelectMany(transfer => new[] { transfer.SourceNode.Storage, transfer.DestinationNode.Storage }).ToHashSet();
                // For example, a previous set {A,B} and a current set {B,C} give nowBusy {C} and
                // nowIdle {A}.
                nowBusy = busy.Except(_busyStorages).ToList();
                nowIdle = _busyStorages.Except(busy).ToList();
                _busyStorages.Clear();
                _busyStorages.UnionWith(busy);
            }

            nowBusy.ForEach(storage => EventLogsProvider.Instance.DiskBusy(DiskInformationOf(storage)));
            foreach (var storage in nowIdle)
            {
                // The read, written and failed flags look at every listed transfer using the disk,
                // not only those that just stopped.
                var used = transfers.Where(transfer => transfer.SourceNode.Storage == storage || transfer.DestinationNode.Storage == storage).ToList();
                EventLogsProvider.Instance.DiskIdle(DiskInformationOf(storage),
                    used.Any(transfer => transfer.SourceNode.Storage == storage), used.Any(transfer => transfer.DestinationNode.Storage == storage),
                    used.Any(transfer => transfer.Status.In(JobStatus.FAILED, JobStatus.Aborted)));
            }

            // Fires only on the change to no busy disks, not on later calls while all stay idle.
            if (nowIdle.Count > 0 && busy.Count == 0)
            {
                EventLogsProvider.Instance.AllDisksIdle();
            }
        }

        #endregion
    }
}
