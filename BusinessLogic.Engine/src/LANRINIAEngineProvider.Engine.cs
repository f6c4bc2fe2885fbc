/*
 * Keeps the one engine instance behind the user interface and the automation: dropped nodes and
 * paths are checked, turned into nodes and put into the unused, source and destination lists, and
 * each source added also waits in TransferReviews until its transfer is built. Every
 * source-destination pair is known by CombineGuids of the two node identifiers, and that same
 * value is the identifier of the pair's transfer, which is how counts, start lists and restarts
 * find it. Transfer builds a plan from the pairs without a transfer, adds its jobs to Transfers
 * under _transfersLock and starts those that may run. Job_ExecutionEvent then reacts when a
 * transfer ends: it notifies the source once per group, feeds or cancels chained transfers, starts
 * queued ones and updates EngineState. Drives enter ConnectedStorage through LoadDrives and the
 * drive handlers, and leave it with all their nodes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using ExecutionLogic.Job;
using IBusinessLogic.Alert;
using IBusinessLogic.Engine;
using IBusinessLogic.Entities.Job;
using IBusinessLogic.Entities.Nodes;
using IBusinessLogic.Entities.Plan;
using IBusinessLogic.Entities.Storage;
using IBusinessLogic.Entities.TransferStartFailureInformation;
using IBusinessLogic.Entities.WorkFlow;
using IBusinessLogic.Exceptions;
using Resources.Types;
using FenleNex.Win.SharedDependencies.Utilities.Collection;
using FenleNex.Win.SharedDependencies.Utilities.ExtendedClasses;
using FenleNex.Win.SharedDependencies.Utilities.FileSystem;
using FenleNex.Win.SharedDependencies.Utilities.Guids;

namespace BusinessLogic.Engine
{
    /// <summary>
    /// The engine the user interface and the automation commands drive: it holds the unused,
    /// source and destination lists, turns every new source-destination pair into a transfer, runs
    /// the transfers and keeps their list.
    /// </summary>
    public partial class LANRINIAEngineProvider
    {
        /// <summary>
        /// Guards the first creation of the instance, so threads that ask for Instance at the same
        /// time all get the same object.
        /// </summary>
        private static readonly object _instanceLock = new object();
        /// <summary>
        /// Held wherever a decision depends on the whole transfer list: building new jobs in
        /// Transfer, checking whether a group has ended, starting queued transfers and restarting a
        /// transfer.
        /// </summary>
        private readonly object _transfersLock = new object();
        private readonly List<IPlan> _plans = new List<IPlan>();
        /// <summary>
        /// A group enters once only: HashSet.Add returns false on a second try, so the source's
        /// notification and auto eject happen once even when several transfers of the group report
        /// their end.
        /// </summary>
        private readonly HashSet<ITransferGroup> _notifiedTransferGroups = new HashSet<ITransferGroup>();
        /// <summary>
        /// Disposed in Exit before the jobs are cancelled.
        /// </summary>
        private DriveDetectorThread _driveDetectorThread;

        #region Events
        public event UserAlertEventHandler UserAlertEvent;
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion

        #region Instance

        public static LANRINIAEngineProvider Instance
        {
            get
            {
                lock (_instanceLock)
                {
                    // Created on the first access only; later calls return the stored object.
                    return _lanriNiaEngineProvider ??= new LANRINIAEngineProvider();
                }
            }
        }

        /// <summary>
        /// Private, so Instance is the only way to get the engine.
        /// </summary>
        private LANRINIAEngineProvider()
        {
            Creation = DateTime.Now;
            // Alerts of the jobs reach the user interface as the engine's user alerts.
            LANRINIAAlertProvider.Instance.AlertEvent += (sender, title, description, showAsDialog, buttons, timeout, defaultAction) =>
            {
                // Only the sender, title, description and buttons are passed on; each button tuple
                // is rebuilt with the same three parts, a null button list stays null and the last
                // argument is always null.
                UserAlertEvent?.Invoke(sender, title, description,
                    buttons?.Select(button => new Tuple<string, bool, Action>(button.Item1, button.Item2, button.Item3)).ToArray(), null);
            };
        }

        #endregion

        #region Collections and state

        /// <summary>
        /// Set once, in the constructor.
        /// </summary>
        public DateTime Creation { get; private set; }

        public AsyncObservableCollection<Node> Unused { get; } = new AsyncObservableCollection<Node>();
        /// <summary>
        /// Each node added here through AddNodeToList also goes into TransferReviews and keeps it
        /// until its transfer is built or it is removed.
        /// </summary>
        public AsyncObservableCollection<Node> Sources { get; } = new AsyncObservableCollection<Node>();
        public AsyncObservableCollection<Node> Destinations { get; } = new AsyncObservableCollection<Node>();
        public AsyncObservableCollection<Node> TransferReviews { get; } = new AsyncObservableCollection<Node>();
        public AsyncObservableCollection<Node> ClipReviews { get; } = new AsyncObservableCollection<Node>();
        /// <summary>
        /// Holds every job of every plan; most of the engine filters it down to ITransfer.
        /// </summary>
        public AsyncObservableCollection<IJob> Transfers { get; } = new AsyncObservableCollection<IJob>();
        /// <summary>
        /// Local drives, shares and buckets; a hidden storage is in here too, only without a node.
        /// </summary>
        public AsyncObservableCollection<IStorage> ConnectedStorage { get; } = new AsyncObservableCollection<IStorage>();

        private int _newTransfersCount;
        /// <summary>
        /// The source-destination pairs that have no transfer yet.
        /// </summary>
        public int NewTransfersCount
        {
            get => _newTransfersCount;
            // PropertyChanged is raised only when the value really changes.
            private set
            {
                if (_newTransfersCount != value)
                {
                    _newTransfersCount = value;
                    NotifyPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Computed each time, so Transfer and ClearSuccessfulTransfers raise its change
        /// themselves.
        /// </summary>
        public int TransfersInInstanceCount => Transfers.Count;

        private bool _transferPossible;
        /// <summary>
        /// True exactly when NewTransfersCount is above zero; both are set together in
        /// SetTransferPossibleAndNewTransfersCount.
        /// </summary>
        public bool TransferPossible
        {
            get => _transferPossible;
            private set
            {
                if (_transferPossible != value)
                {
                    _transferPossible = value;
                    NotifyPropertyChanged();
                }
            }
        }

        private bool _drivesLoaded;
        /// <summary>
        /// Turned true at the end of LoadDrives.
        /// </summary>
        public bool DrivesLoaded
        {
            get => _drivesLoaded;
            private set
            {
                if (_drivesLoaded != value)
                {
                    _drivesLoaded = value;
                    NotifyPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Computed; AddDrive and the removal of a drive raise its change.
        /// </summary>
        public bool HasNewDrives => ConnectedStorage.Any(storage => storage.IsNew);

        private EngineState _engineState = EngineState.IDLE;
        /// <summary>
        /// TRANSFER while a transfer is running, set directly by Transfer and recomputed by
        /// UpdateEngineState after every job event.
        /// </summary>
        public EngineState EngineState
        {
            get => _engineState;
            private set
            {
                if (_engineState != value)
                {
                    _engineState = value;
                    NotifyPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Positions in Transfers, counted from 1; 0 when there is none.
        /// </summary>
        public int FirstNewTransferIndex => IndexOfFirstTransfer(job => job.Status.In(JobStatus.None, JobStatus.Waiting));

        /// <summary>
        /// Copy or Verification, counted from 1 in the same way.
        /// </summary>
        public int FirstActiveTransferIndex => IndexOfFirstTransfer(job => job.Status.In(JobStatus.Copy, JobStatus.Verification));

        /// <summary>
        /// Read from the settings on every access, so a change applies at once.
        /// </summary>
        public bool BatchAddTransfers => OffShootSettings.SettingProvider.Instance.GetValue<bool>("BatchAddTransfers");

        public bool AddingTransfersBatch { get; private set; }

        private int IndexOfFirstTransfer(Func<IJob, bool> predicate)
        {
            // The search runs over a copy of the list, taken first.
            var jobs = Transfers.ToList();
            var index = jobs.FindIndex(job => predicate(job));
            // FindIndex gives -1 when nothing matches, so the result is 0; a match at the first
            // position gives 1.
            return index + 1;
        }

        #endregion

        #region Nodes

        /// <summary>
        /// Puts a node that is dragged from another list into nodeList, or makes nodes of the given
        /// paths: one node for all of them, or with uncollection one per path. Paths that can not
        /// be used raise an <see cref="InvalidNodeException"/>.
        /// </summary>
        public List<Node> HandleDroppedNode(AsyncObservableCollection<Node> nodeList, Node droppedNode, string[] stringlist, bool uncollection = false, string label = null)
        {
            var nodes = new List<Node>();

            if (droppedNode != null)
            {
                // Checked before the node leaves its old list, so a refused drop leaves it where
                // it was.
                ValidateNode(nodeList, droppedNode.Storage, droppedNode.Paths);
                RemoveNodeFromLists(droppedNode);
                if (label != null)
                {
                    droppedNode.CustomLabel = label;
                }
                nodes.Add(droppedNode);
            }
            else if (stringlist != null && stringlist.Length > 0)
            {
                // With uncollection, { @"D:\A", @"D:\B" } gives two groups of one path each and so
                // two nodes; without it, one group and one node with both paths.
                var pathGroups = uncollection ? stringlist.Select(path => new[] { path }).ToList() : new List<string[]> { stringlist };
                foreach (var paths in pathGroups)
                {
                    var storage = GetStorageForPaths(paths);
                    // Every group is checked before any node is added, so an exception in a later
                    // group leaves all nodes of the call out of the list.
                    ValidateNode(nodeList, storage, paths);
                    nodes.Add(new Node(storage, paths, label));
                }
            }

            foreach (var node in nodes)
            {
                AddNodeToList(nodeList, node);
            }

            // The new pairs change how many transfers can be built.
            SetTransferPossibleAndNewTransfersCount();
            return nodes;
        }

        /// <summary>
        /// Adds one node per path, each with its own label.
        /// </summary>
        public List<Node> HandlePathList(AsyncObservableCollection<Node> nodeList, (string path, string label)[] pathList, bool uncollection = true)
        {
            var nodes = new List<Node>();
            foreach (var (path, label) in pathList)
            {
                // Each path gets its own call so it can carry its own label; with a single path,
                // uncollection gives the same one node either way.
                nodes.AddRange(HandleDroppedNode(nodeList, null, new[] { path }, uncollection, label));
            }

            return nodes;
        }

        /// <summary>
        /// Runs the same checks as HandleDroppedNode without moving nodes, although
        /// GetStorageForPaths can still connect a drive or share found in the paths.
        /// </summary>
        public bool IsDropAllowed(AsyncObservableCollection<Node> nodeList, Node draggedNode, string[] stringlist)
        {
            try
            {
                if (draggedNode != null)
                {
                    // A node already in the target list is not dropped there again.
                    if (nodeList.Contains(draggedNode))
                    {
                        return false;
                    }

                    ValidateNode(nodeList, draggedNode.Storage, draggedNode.Paths);
                }
                else
                {
                    if (stringlist == null || stringlist.Length == 0)
                    {
                        return false;
                    }

                    ValidateNode(nodeList, GetStorageForPaths(stringlist), stringlist);
                }

                return true;
            }
            catch (InvalidNodeException)
            {
                // Whatever the reason of the refusal, the answer is simply no.
                return false;
            }
        }

        /// <summary>
        /// Empties the sources ("Sources"), the destinations ("Destinations") or both (null). Drives
        /// go back to the unused list.
        /// </summary>
        public void ResetNodes(string type = null)
        {
            // Case is ignored, so "sources" also matches; any other string resets nothing and only
            // recounts.
            var resetSources = type == null || type.Equals("Sources", StringComparison.InvariantCultureIgnoreCase);
            var resetDestinations = type == null || type.Equals("Destinations", StringComparison.InvariantCultureIgnoreCase);

            var nodesToReset = new List<Node>();
            if (resetSources)
            {
                nodesToReset.AddRange(Sources);
                // Review nodes not in Sources are taken as well, so no source waits for review
                // after a reset.
                nodesToReset.AddRange(TransferReviews.Where(node => !nodesToReset.Contains(node)));
            }
            if (resetDestinations)
            {
                nodesToReset.AddRange(Destinations);
            }

            foreach (var node in nodesToReset)
            {
                RemoveNodeFromLists(node);
                // Chain links from the old lists are dropped, so a node moved back starts with
                // none.
                node.ParentCascadingNode = null;
                node.CascadingNodes.Clear();
                // Only a whole-drive node goes back to Unused; a folder node is gone from every
                // list.
                if (node.NodeType == NodeType.ROOT)
                {
                    AddNodeToList(Unused, node);
                }
            }

            SetTransferPossibleAndNewTransfersCount();
        }

        /// <summary>
        /// Dates the sources anew, as if they were added now.
        /// </summary>
        public void ResetSourcesAddedDate()
        {
            foreach (var source in Sources)
            {
                source.LocationSet = new IBusinessLogic.Entities.Node.CustomDateTime();
            }
        }

        private void AddNodeToList(AsyncObservableCollection<Node> nodeList, Node node)
        {
            // Nothing checks whether the node is already there; Location always follows the list
            // it was added to.
            nodeList.Add(node);

            if (nodeList == Sources)
            {
                node.Location = NodeLocation.SOURCES;
                // The workflow is the one selected when the source is added.
                node.WorkFlow ??= WorkFlowProvider.Instance.SelectedPreset?.DeepCopy();
                // A node dropped into Sources again does not enter the review a second time.
                if (!TransferReviews.Contains(node))
                {
                    TransferReviews.Add(node);
                }
            }
            else if (nodeList == Destinations)
            {
                node.Location = NodeLocation.DESTINATIONS;
                UpdateAllNodesCascadingAllowed();
            }
            else if (nodeList == TransferReviews)
            {
                node.Location = NodeLocation.TransferReview;
            }
            else
            {
                node.Location = NodeLocation.UNUSED;
            }
        }

        private void RemoveNodeFromLists(Node node)
        {
            Unused.Remove(node);
            Sources.Remove(node);
            RemoveNodeFromTransferReviews(node);
            // Chained nodes are reset only when the node really was a destination.
            if (Destinations.Remove(node))
            {
                ResetCascadingNodes(node);
            }
        }

        private void RemoveNodeFromTransferReviews(Node node)
        {
            TransferReviews.Remove(node);
            node.IsInReview = false;
        }

        /// <summary>
        /// The connected storage that holds the paths; a local drive not known yet is connected.
        /// </summary>
        private IStorage GetStorageForPaths(string[] paths)
        {
            // Roots are compared ignoring case: @"C:\a" and @"c:\b" give one root, @"C:\a" and
            // @"D:\b" two, and so do no paths at all, which gives zero roots.
            var roots = paths.Select(path => Path.GetPathRoot(path)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (roots.Count != 1)
            {
                throw new InvalidNodeException(InvalidReasonType.PATHS_ON_DIFFERENT_DRIVES, null);
            }

            foreach (var path in paths)
            {
                // Every path has to exist, not only the first.
                if (!FileFolderHelper.FileOrFolderExists(path))
                {
                    throw new InvalidNodeException(InvalidReasonType.PATH_DOES_NOT_EXIST, path);
                }
            }

            // The longest matching name wins: with shares \\srv\a and \\srv\a2 connected,
            // \\srv\a2\x also starts with \\srv\a as a string, but \\srv\a2 is chosen. Buckets are
            // never matched by a path.
            var storage = ConnectedStorage
                .Where(connected => connected.StorageType != StorageType.S3 && paths[0].StartsWith(connected.Name, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(connected => connected.Name.Length)
                .FirstOrDefault();

            if (storage == null)
            {
                try
                {
                    // A share path gets its share ("\\server\share\Day 1" gives "\\server\share"), kept in UNCPaths.
                    storage = paths[0].IsPathUnc() ? new UNCDrive(string.Join('\\', paths[0].Split('\\').Take(4))) : new Drive(paths[0]);
                }
                catch (Exception)
                {
                    // Whatever goes wrong making the storage, the reason given is that the drive
                    // does not exist, with the root of the paths.
                    throw new InvalidNodeException(InvalidReasonType.DRIVE_DOES_NOT_EXIST, roots[0]);
                }
                // A new local drive is only connected here; a share also gets stored and given its
                // unused node.
                ConnectedStorage.Add(storage);
                if (storage is UNCDrive)
                {
                    // Stored and listed as LoadDrives gives a stored share.
                    OffShootSettings.SettingProvider.Instance.AddUNCPath(storage.RootPath);
                    AddNodeToList(Unused, new Node(storage, new[] { storage.RootPath }));
                }
            }

            return storage;
        }

        private void ValidateNode(AsyncObservableCollection<Node> nodeList, IStorage storage, string[] paths)
        {
            // Unused accepts any node; a destination must be a writable folder, and a source must
            // not be a bucket. Without paths the file check is skipped.
            if (nodeList == Destinations)
            {
                if (paths != null && paths.Any(storage.IsFile))
                {
                    throw new InvalidNodeException(InvalidReasonType.FILE_AS_DESTINATION, storage.VolumeName);
                }
                if (storage.WriteProtected)
                {
                    throw new InvalidNodeException(InvalidReasonType.DRIVE_IS_WRITE_PROTECTED, storage.VolumeName);
                }
            }
            else if (nodeList == Sources && storage.StorageType == StorageType.S3)
            {
                throw new InvalidNodeException(InvalidReasonType.S3_AS_SOURCE, storage.VolumeName);
            }
        }

        #endregion

        #region Transfers

        /// <summary>
        /// Whether a transfer can start, and how many new transfers the sources and destinations
        /// give.
        /// </summary>
        public void SetTransferPossibleAndNewTransfersCount(bool alternativeTransferMethod = true)
        {
            var existingTransfers = Transfers.ToList();
            // Counts the pairs whose transfer identifier is not in Transfers: 2 sources and 3
            // destinations with one pair already transferred give 5.
            NewTransfersCount = Sources.Sum(source => Destinations.Count(destination =>
                !existingTransfers.Any(job => job.Identifier == GuidHelper.CombineGuids(source.Identifier, destination.Identifier))));
            TransferPossible = NewTransfersCount > 0;
        }

        /// <summary>
        /// Why the transfer can not start, or null when it can. Without sources or destinations
        /// there is nothing to refuse: the transfer starts nothing.
        /// </summary>
        public CanNotStartTransferInformation ValidateTransferPossible()
        {
            // A source with no paths, or with any path gone, stops the check at once; only that
            // source is reported, with 0 bytes.
            var missingSource = Sources.FirstOrDefault(source => source.Paths == null || !source.Paths.All(source.Storage.FileOrFolderExists));
            if (missingSource != null)
            {
                return new CanNotStartTransferInformation(new List<Node> { missingSource }, 0) { Reason = BlockingType.SOURCE_NOT_AVAILABLE };
            }

            // Collects every source and their total bytes, then adds each destination that blocks.
            var information = new CanNotStartTransferInformation(Sources.ToList(), Sources.Sum(source => source.TotalBytesToCopy));
            var blocked = false;
            foreach (var destination in Destinations)
            {
                // A destination without paths is the root of its storage.
                var destinationPath = destination.Paths?.FirstOrDefault() ?? destination.Storage.Name;
                if (!destination.Storage.IsFolder(destinationPath) || Sources.Any(source => IsInsideSource(destinationPath, source)))
                {
                    // A destination inside a source would copy the copy again.
                    information.AddDestinationWithFalseDestinationFolder(destination);
                    blocked = true;
                }
                else if (destination.Storage.WriteProtected)
                {
                    information.AddDestinationWithWriteProtection(destination);
                    blocked = true;
                }
            }

            // Null means every destination is a writable folder outside all sources.
            return blocked ? information : null;
        }

        private static bool IsInsideSource(string destinationPath, Node source)
        {
            // The trailing separator stops a false prefix match: destination D:\Card10\x gives
            // D:\Card10\x\, which does not start with D:\Card1\. Only source paths that are
            // folders are compared.
            var destination = Path.GetFullPath(destinationPath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return source.Paths.Where(source.Storage.IsFolder).Any(sourcePath =>
                destination.StartsWith(Path.GetFullPath(sourcePath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Starts a transfer for every new source-destination pair, or only for the pairs whose
        /// transfer identifier is listed. The alternative method swaps copy and move.
        /// </summary>
        public void Transfer(List<Guid> startList = null, bool alternativeTransferMethod = false)
        {
            List<IJob> newJobs;
            lock (_transfersLock)
            {
                // Snapshots taken under the lock, so the pairs are judged against one state of the
                // lists.
                var existingTransfers = Transfers.OfType<ITransfer>().ToList();
                var destinations = Destinations.ToList();
                var trees = new List<Tuple<SourceNode, DestinationNode[]>>();
                // How many sources from review this call has built trees for; it drives the
                // counters below.
                var reviewedSources = 0;

                foreach (var source in Sources.ToList())
                {
                    // A chained destination comes along with the destination it copies on from.
                    var newDestinations = destinations.Where(destination =>
                    {
                        var identifier = GuidHelper.CombineGuids(source.Identifier, destination.Identifier);
                        // A pair is taken when it has no transfer yet and either no start list was
                        // given, its identifier is listed, or the destination is chained.
                        return !existingTransfers.Any(transfer => transfer.Identifier == identifier)
                            && (startList == null || startList.Contains(identifier) || destination.ParentCascadingNode != null);
                    }).ToList();

                    // A source whose only new destinations are chained gets no tree and stays in
                    // review.
                    if (newDestinations.Any(destination => destination.ParentCascadingNode == null))
                    {
                        if (TransferReviews.Contains(source))
                        {
                            // The n-th card started together counts n on from its review values, in
                            // its folder, label and review; setting its workflow again renews its label.
                            if (reviewedSources > 0 && source.WorkFlow != null)
                            {
                                // The third reviewed source in one call counts on by 2.
                                source.WorkFlow.IncrementSourceReviewCounters(reviewedSources);
                                source.WorkFlow = source.WorkFlow;
                            }
                            reviewedSources++;
                            // Its review values are kept, and the next source counts on from it.
                            var workFlow = source.WorkFlow?.DeepCopy();
                            workFlow?.IncrementSourceReviewCounters();
                            WorkFlowProvider.Instance.SaveSourceReviewValuesAndIncrementer(workFlow);
                        }
                        trees.Add(new Tuple<SourceNode, DestinationNode[]>(
                            new SourceNode(source),
                            newDestinations.Select(destination => new DestinationNode(destination, destinations.IndexOf(destination))).ToArray()));
                        // Out of review once it has a tree, so a later call does not count it as
                        // reviewed again.
                        RemoveNodeFromTransferReviews(source);
                    }
                }

                if (trees.Count == 0)
                {
                    // Nothing new to build: no plan, no events and no change of state.
                    return;
                }

                // The plan also gets the transfers that already exist.
                var plan = new ExecutionLogic.Plan.Plan(trees, alternativeTransferMethod, existingTransfers);
                _plans.Add(plan);
                newJobs = plan.Jobs.ToList();

                foreach (var job in newJobs)
                {
                    // Subscribed before the job is listed or started, so its end is not missed.
                    job.ExecutionEvent += Job_ExecutionEvent;
                    Transfers.Add(job);
                }
            }

            // State, notifications and starting happen after the lock is released.
            EngineState = EngineState.TRANSFER;
            NotifyPropertyChanged(nameof(TransfersInInstanceCount));
            SetTransferPossibleAndNewTransfersCount();
            RaiseTransfersAdded(newJobs);

            // Jobs that are not transfers always start; a transfer starts only when its feeding
            // transfer has ended and the queuing allows it.
            StartJobs(newJobs.Where(job => !(job is ITransfer transfer) || MayStart(transfer)));
        }

        /// <summary>
        /// The automation's transfer: the paths become a source and destinations, and the
        /// transfers between them start.
        /// </summary>
        public void Transfer(string[] sourcePaths, string[] destinationPaths, string label)
        {
            // The source paths become one node and each destination path its own node; an invalid
            // destination throws after the source node was already added, and no transfer is
            // started.
            var sources = HandleDroppedNode(Sources, null, sourcePaths, false, label);
            var destinations = destinationPaths.SelectMany(path => HandleDroppedNode(Destinations, null, new[] { path })).ToList();

            // Every source with every destination: one source and two destinations give two
            // identifiers.
            var startList = sources.SelectMany(source => destinations.Select(destination => GuidHelper.CombineGuids(source.Identifier, destination.Identifier))).ToList();
            Transfer(startList, false);
        }

        private void StartJob(IJob job)
        {
            StartJobs(new[] { job });
        }

        /// <summary>
        /// Jobs that start together are made waiting one by one (so queuing sees those before
        /// them) and only then run, so a group's pass reads its source once for all of its transfers.
        /// </summary>
        private void StartJobs(IEnumerable<IJob> jobs)
        {
            // ToList makes every Start call before any job is queued on the thread pool; only jobs
            // whose Start returned true run.
            foreach (var job in jobs.Where(job => job.Start()).ToList())
            {
                ThreadPool.QueueUserWorkItem(job.Execute);
            }
            UpdateDiskBusyStates();
        }

        private void Job_ExecutionEvent(object sender, JobExecutionEventArgs eventArgs)
        {
            // Only a transfer that has ended is handled here; every other event only updates state
            // and disk busy states.
            if (sender is ITransfer finishedTransfer && finishedTransfer.EndTime != null)
            {
                // The source tells how its copies went once the last of its group has ended.
                bool groupEnded;
                lock (_transfersLock)
                {
                    // Checking the group and recording it under one lock means that of two
                    // transfers of a group ending at once, only one sees the group as ended.
                    groupEnded = finishedTransfer.TransferGroup.Transfers.All(transfer => transfer.EndTime != null)
                        && _notifiedTransferGroups.Add(finishedTransfer.TransferGroup);
                }
                if (groupEnded)
                {
                    finishedTransfer.SourceNode.NotifyDone();
                    // The source's tile stops offering its label for change.
                    var sourceNode = Sources.FirstOrDefault(source => source.Identifier == finishedTransfer.SourceNode.Identifier);
                    if (sourceNode != null)
                        sourceNode.Transferred = true;
                    // AutoEject does nothing for a null node, that is when the source has left the
                    // list.
                    AutoEject(sourceNode);
                }

                // Runs for every ended transfer, whatever its status.
                StartMetadataAndThumbnailJob(finishedTransfer);

                // Chained transfers start once the destination they copy from is filled.
                foreach (var cascadingTransfer in Transfers.OfType<ITransfer>().Where(transfer =>
                    transfer.TransferGroup.CascadingId == finishedTransfer.Identifier && transfer.Status == JobStatus.None).ToList())
                {
                    // A chained transfer copies on from the destination with the feeding
                    // transfer's process list, sizes, clips and common path; when the feeding
                    // transfer did not complete, it is cancelled with its error.
                    if (finishedTransfer.Status.In(JobStatus.Completed, JobStatus.COMPLETED_WITH_WARNINGS))
                    {
                        cascadingTransfer.TransferGroup.SetCascadingProcessList(finishedTransfer.ProcessList, finishedTransfer.TransferGroup.ListWithSize,
                            finishedTransfer.TransferGroup.Clips, finishedTransfer.TransferGroup.SourceNode.CommonPath);
                        StartJob(cascadingTransfer);
                    }
                    else
                    {
                        cascadingTransfer.Cancel(finishedTransfer.GetErrorDescription());
                    }
                }

                // An ended transfer may free room for waiting transfers under the queuing.
                StartQueuedTransfers();
            }

            UpdateEngineState();
            UpdateDiskBusyStates();
        }

        private void UpdateEngineState()
        {
            // Running means started and not ended, as in IsRunning.
            EngineState = Transfers.OfType<ITransfer>().Any(transfer => transfer.EndTime == null && transfer.Status != JobStatus.None)
                ? EngineState.TRANSFER
                : EngineState.IDLE;
        }

        public bool TransfersInProgressOrWaitingForSourceNode(Guid Identifier)
        {
            // A job that is not a transfer gives a null EndTime here and so always counts as in
            // progress.
            return Transfers.Any(job => job.SourceNode.Identifier == Identifier && (job as ITransfer)?.EndTime == null);
        }

        /// <summary>
        /// Drops the sources that wait for review and have no transfer yet.
        /// </summary>
        public void CancelNewTransfers()
        {
            // A copy is iterated because removing changes TransferReviews; each such source also
            // leaves Sources.
            foreach (var node in TransferReviews.ToList())
            {
                RemoveNodeFromLists(node);
            }

            SetTransferPossibleAndNewTransfersCount();
        }

        /// <summary>
        /// Cancels every job that has not ended and waits until they have.
        /// </summary>
        public Task CancelAllJobs()
        {
            var runningTransfers = Transfers.OfType<ITransfer>().Where(transfer => transfer.EndTime == null).ToList();
            // Cancelling only asks; the returned task polls every 50 ms on the thread pool until
            // each of these transfers has an end time.
            runningTransfers.ForEach(transfer => transfer.Cancel());

            return Task.Run(() =>
            {
                while (runningTransfers.Any(transfer => transfer.EndTime == null))
                {
                    Thread.Sleep(50);
                }
            });
        }

        public void ClearSuccessfulTransfers()
        {
            // Only Completed; transfers that completed with warnings or failed stay in the list.
            Transfers.RemoveWhere(job => job.Status == JobStatus.Completed);
            NotifyPropertyChanged(nameof(TransfersInInstanceCount));
            SetTransferPossibleAndNewTransfersCount();
        }

        /// <summary>
        /// The review of the sources waiting to be transferred is complete.
        /// </summary>
        public bool ReviewValid()
        {
            // A source without a workflow counts as reviewed, and an empty review is valid.
            return TransferReviews.All(node => node.WorkFlow == null || !node.WorkFlow.RequiresInput());
        }

        #endregion

        #region Drives

        public void LoadDrives(bool clearDrives)
        {
            if (clearDrives)
            {
                // Only whole-drive nodes leave Unused, and only local drives leave
                // ConnectedStorage; shares and buckets stay.
                foreach (var node in Unused.Where(node => node.NodeType == NodeType.ROOT).ToList())
                {
                    Unused.Remove(node);
                }
                ConnectedStorage.RemoveWhere(storage => storage is Drive);
            }

            // Drives that are not ready are skipped; AddDrive ignores drives already connected, so
            // calling again adds no duplicates.
            foreach (var driveInfo in DriveInfo.GetDrives().Where(driveInfo => driveInfo.IsReady))
            {
                AddDrive(driveInfo.RootDirectory.FullName, false);
            }
            LoadUNCDrives();

            StartDriveDetectorThread();
            DrivesLoaded = true;
        }

        /// <summary>
        /// The drives take their cards' features from the service one after another, as asking for the device
        /// lists empties them until the service answers: they are asked for when no drive waits, and for a new drive.
        /// </summary>
        private Task _driveVendorFeatures = Task.CompletedTask;

        private void AddDrive(string rootPath, bool isNew)
        {
            // E: and E:\ are the same drive here: trailing separators and case are ignored.
            if (ConnectedStorage.Any(storage => storage is Drive && storage.RootPath.TrimEnd(Path.DirectorySeparatorChar).Equals(rootPath.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }

            try
            {
                var drive = new Drive(rootPath, isNew);
                ConnectedStorage.Add(drive);
                // With no load running, this one starts at once; otherwise it follows the previous
                // one, and Unwrap makes the chain wait for the load itself, not just for its
                // start.
                _driveVendorFeatures = _driveVendorFeatures.IsCompleted ? drive.InitializeDriveVendorFeatures(true)
                    : _driveVendorFeatures.ContinueWith(previous => drive.InitializeDriveVendorFeatures(isNew)).Unwrap();
                // A hidden drive is connected but gets neither a node nor automatic nodes.
                if (!IsStorageHidden(drive))
                {
                    var node = new Node(drive, new[] { drive.Name });
                    AddNodeToList(Unused, node);
                    AddAutoNodes(node);
                }
                if (isNew)
                {
                    RaiseDiskAdded(drive);
                }
                NotifyPropertyChanged(nameof(HasNewDrives));
            }
            catch (Exception exception)
            {
                // A drive that fails is logged and skipped; the other drives still load.
                _logger.Error($"Drive {rootPath} could not be added: {exception.Message}");
            }
        }

        private void _driveDetectorThread_DriveAdded(object sender, string driveLetter, string volumeLabel, DriveType type, long totalSize, long totalFreeSpace)
        {
            // The letter gets exactly one trailing separator: E: and E:\ both give E:\.
            AddDrive(driveLetter.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, true);
        }

        private void _driveDetectorThread_DriveChanged(object sender, string driveLetter, string volumeLabel, DriveType type, long totalSize, long totalFreeSpace)
        {
            // Matched by RootPath equal to the letter without its trailing separator, ignoring
            // case.
            var drive = ConnectedStorage.FirstOrDefault(storage => storage.RootPath.Equals(driveLetter.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase));
            if (drive != null)
            {
                drive.VolumeName = volumeLabel ?? string.Empty;
                drive.BytesAvailable = totalFreeSpace;
            }
        }

        /// <summary>
        /// The drive's nodes leave every list.
        /// </summary>
        private void _driveDetectorThread_DriveRemoved(object sender, string driveLetter)
        {
            var drive = ConnectedStorage.FirstOrDefault(storage => storage.RootPath.Equals(driveLetter.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase));
            if (drive == null)
            {
                return;
            }

            ConnectedStorage.Remove(drive);
            RaiseDiskRemoved(drive);
            // A node in several lists is taken once, removed from them all, then disposed.
            foreach (var node in Unused.Concat(Sources).Concat(Destinations).Concat(TransferReviews).Where(node => node.Storage == drive).Distinct().ToList())
            {
                RemoveNodeFromLists(node);
                node.Dispose();
            }

            SetTransferPossibleAndNewTransfersCount();
            NotifyPropertyChanged(nameof(HasNewDrives));
        }

        public void EjectDisks(bool ejectSources, bool ejectDestinations, bool ejectConnectedDisks)
        {
            var storages = new List<IStorage>();
            if (ejectSources)
            {
                storages.AddRange(Sources.Select(node => node.Storage));
            }
            if (ejectDestinations)
            {
                storages.AddRange(Destinations.Select(node => node.Storage));
            }
            if (ejectConnectedDisks)
            {
                storages.AddRange(ConnectedStorage);
            }

            // A storage that is both source and destination is ejected once; storages that can not
            // be ejected are skipped.
            foreach (var storage in storages.Distinct().Where(storage => storage.IsEjectable))
            {
                storage.Eject();
            }
        }

        /// <summary>
        /// Removes the empty folders left under the destinations.
        /// </summary>
        public void EmptyProjectFolders()
        {
            foreach (var destination in Destinations.ToList())
            {
                var path = destination.Paths?.FirstOrDefault();
                if (path != null && Directory.Exists(path))
                {
                    // Longest paths first, so children come before their parents: once empty
                    // D:\P\A\B is deleted, D:\P\A is found empty and deleted as well.
                    foreach (var folder in Directory.EnumerateDirectories(path, "*", SearchOption.AllDirectories).OrderByDescending(folder => folder.Length).ToList())
                    {
                        if (!Directory.EnumerateFileSystemEntries(folder).Any())
                        {
                            Directory.Delete(folder);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Stops the drive detection and every job before the program closes.
        /// </summary>
        public void Exit()
        {
            // Drive events stop first, then the call blocks until every transfer has ended.
            _driveDetectorThread?.Dispose();
            CancelAllJobs().Wait();
        }

        #endregion

        /// <summary>
        /// CallerMemberName fills in the name of the property whose setter calls this.
        /// </summary>
        protected void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
