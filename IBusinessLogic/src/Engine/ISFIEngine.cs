/*
 * Declares the engine contract that the rest of the program uses to place nodes in location
 * collections, start and cancel transfer jobs, manage drives and raise alerts to the user. Nodes
 * sit in separate observable collections for unused, source, destination and review positions.
 * Transfers are held as IJob items in their own collection. Because the interface extends
 * INotifyPropertyChanged, callers can bind to its read-only state such as the counts,
 * TransferPossible and EngineState.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Threading.Tasks;
using IBusinessLogic.Entities.Nodes;
using IBusinessLogic.Entities.TransferStartFailureInformation;
using IBusinessLogic.Entities.Job;
using FenleNex.Win.SharedDependencies.Utilities.ExtendedClasses;
using Resources.Types;

namespace IBusinessLogic.Engine
{
    /// <summary>
    /// Each button arrives as a tuple of a string, a bool and an Action, and the opt-out as a tuple
    /// of a bool and an Action, together with the alert title and description.
    /// </summary>
    public delegate void UserAlertEventHandler(object sender, string alertTitle, string alertDescription, System.Tuple<string, bool, Action>[] buttons, Tuple<bool, Action> alertOptOut);

    public interface ISFIEngine : INotifyPropertyChanged
    {
        event UserAlertEventHandler UserAlertEvent;
        DateTime Creation { get; }
        int NewTransfersCount { get; }
        int TransfersInInstanceCount { get; }
        AsyncObservableCollection<Node> Unused { get; }
        AsyncObservableCollection<Node> Sources { get; }
        AsyncObservableCollection<Node> Destinations { get; }
        AsyncObservableCollection<Node> TransferReviews { get; }
        AsyncObservableCollection<Node> ClipReviews { get; }
        bool TransferPossible { get; }
        AsyncObservableCollection<IJob> Transfers { get; }

        /// <summary>
        /// Takes the Guid of a source node.
        /// </summary>
        bool TransfersInProgressOrWaitingForSourceNode(Guid Identifier);
        Task CancelAllJobs();
        List<Node> HandleDroppedNode(AsyncObservableCollection<Node> nodeList, Node droppedNode, string[] stringlist, bool uncollection = false, string label = null);
        /// <summary>
        /// Takes the same list, node and string array as HandleDroppedNode, so a caller can check a
        /// drop before handling it.
        /// </summary>
        bool IsDropAllowed(AsyncObservableCollection<Node> nodeList, Node draggedNode, string[] stringlist);
        void LoadDrives(bool clearDrives);
        bool DrivesLoaded { get; }
        /// <summary>
        /// startList defaults to null and alternativeTransferMethod to false, so a bare call passes
        /// no list of Guids.
        /// </summary>
        void Transfer(List<Guid> startList = null, bool alternativeTransferMethod = false);
        void CancelNewTransfers();
        bool HasNewDrives { get; }
        void ResetNodes(string type = null);
        /// <summary>
        /// Returns a CanNotStartTransferInformation object, while TransferPossible gives only a
        /// bool.
        /// </summary>
        CanNotStartTransferInformation ValidateTransferPossible();
        /// <summary>
        /// Sources, destinations and connected disks are each chosen by their own flag.
        /// </summary>
        void EjectDisks(bool ejectSources, bool ejectDestinations, bool ejectConnectedDisks);
        void EmptyProjectFolders();
        int FirstNewTransferIndex { get; }
        int FirstActiveTransferIndex { get; }
        EngineState EngineState { get; }
        void ResetSourcesAddedDate();
        Task UpdateS3Buckets();
        bool BatchAddTransfers { get; }
        bool AddingTransfersBatch { get; }
    }
}
