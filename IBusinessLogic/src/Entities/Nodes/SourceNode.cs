using IBusinessLogic.Entities.Node;
using IBusinessLogic.Entities.Storage;
using IBusinessLogic.Entities.WorkFlow;
using log4net;
using FenleNex.Win.SharedDependencies.Utilities.Collection;
using FenleNex.Win.SharedDependencies.Utilities.Notification;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace IBusinessLogic.Entities.Nodes
{
    public class SourceNode : INode
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private NodeNotifyingState _stateToNotify;
        public IStorage Storage { get; }  // no setter here, we don't want to set this after the object has been constructed.

        public Guid Identifier { get; private set; }

        /// <summary>
        /// An ID that should be identical for all sources if they are connected
        /// </summary>
        public Guid ConnectIdentifier { get; private set; }

        /// <summary>
        /// The paths of the (selected) files/folders of the source selection.
        /// </summary>
        public string[] Paths { get; set; }
        public string CommonPath { get; private set; }

        /// <summary>
        /// The label users see in the app.
        /// Can be changed by the user!
        /// Used in reports and notifications!
        /// </summary>
        public string DisplayLabel { get; set; }

        public NodeType NodeType { get; set; }

        /// <summary>
        /// Not changeable by the user, and used in overview
        /// </summary>
        public string StandardLabel { get; private set; }

        public bool IsStandardLabel { get; private set; }
        public string CalculatedLabel { get; private set; }
        public string CascadingSourceLabel { get; private set; }

        public Guid OriginalDestinationId { get; private set; }
        public string CascadingNodeImagePath { get; private set; }

        public WorkFlowCopy? WorkFlow { get; private set; }
        public CustomDateTime CreationTime { get; private set; }

        public DateTime? ContentDate { get; set; }

        public CloudProviderInfo? CloudProviderInfo { get; private set; }

        /// <summary>
        /// Determines the notification priority state of the source node.  
        /// The state is only updated if the new state has higher or equal priority than the current state.
        /// <para>
        /// Priority order:
        /// <list type="bullet">
        ///   <item><description>Failed</description></item>
        ///   <item><description>Warnings</description></item>
        ///   <item><description>Completed</description></item>
        /// </list>
        /// </para>
        /// </summary>
        public NodeNotifyingState StateToNotify
        {
            get => _stateToNotify;
            set
            {
                switch (value)
                {
                    // NONE and FAILED always overwrite, so assigning NONE is the only way to lower
                    // the state again.
                    case NodeNotifyingState.NONE:
                    case NodeNotifyingState.FAILED:
                        _stateToNotify = value;
                        break;
                    case NodeNotifyingState.COMPLETED:
                        // Neither COMPLETED nor WARNINGS can overwrite a higher state once it is
                        // set, so a FAILED node stays FAILED until NONE or FAILED is assigned.
                        // This relies on the enum order NONE < COMPLETED < WARNINGS < FAILED.
                        if (_stateToNotify <= NodeNotifyingState.COMPLETED)
                        {
                            _stateToNotify = value;
                        }
                        break;
                    case NodeNotifyingState.WARNINGS:
                        if (_stateToNotify <= NodeNotifyingState.WARNINGS)
                        {
                            _stateToNotify = value;
                        }
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Source nodes come from the UI and contain a Node object, this object contains a lot more data
        /// than we need for processing, and maybe even unneeded file information.
        /// Because of this a SourceNode object is constructed from a Node object before a copy starts.
        /// Also note that the original Node should never be linked to by a SourceNode, as any changes 
        /// including SourceNode changes made to collections that have a source node in them cascade back to the UI.
        /// </summary>
        public SourceNode(Node node)
        {
            Storage = node.Storage ?? throw new ArgumentNullException("Node is null");
            Identifier = node.Identifier;
            CreationTime = node.LocationSet;
            DisplayLabel = node.DisplayLabel;
            StandardLabel = node.StandardLabel;
            CalculatedLabel = node.CalculatedSourceLabel;
            // The label counts as standard only while the user has not renamed it.
            // NotificationName depends on this.
            IsStandardLabel = node.DisplayLabel == node.StandardLabel;

            NodeType = node.NodeType;
            Paths = node.Paths;
            CommonPath = node.CommonPath;
            ConnectIdentifier = Guid.NewGuid();

            // Correct root paths
            if (NodeType == NodeType.ROOT)
            {
                if (node.Storage is CloudDrive)
                {
                    // Cloud storage is addressed by its root path, and other storage by its name.
                    Paths = [node.Storage.RootPath];
                }
                else
                {
                    Paths = [node.Storage.Name];
                }
            }

            // The workflow is deep copied so later edits here cannot reach the UI node's workflow.
            WorkFlow = node.WorkFlow?.DeepCopy().WithDefaultPatterns();
        }

        /// <summary>
        /// If a source has a destination set to a collection there is no destination object as of yet, in this case a destination is constructed with the statusTreeView provided.
        /// We don't want the collection to have the same paths as the root destination, but some of the original source other wise the collection will overwrite some of the files
        /// To know where the source came from we take its common path and get the difference between the destination a well!
        /// </summary>
        public SourceNode(SourceNode originalSource, IStorage storage)
        {
            Storage = storage;
            Identifier = originalSource.Identifier;
            CreationTime = originalSource.CreationTime;
            DisplayLabel = originalSource.DisplayLabel;
            StandardLabel = originalSource.StandardLabel;
            CalculatedLabel = originalSource.CalculatedLabel;
            IsStandardLabel = originalSource.IsStandardLabel;
            NodeType = originalSource.NodeType;
            // Keeps the same connect id so the relocated node still counts as connected to its
            // original.
            ConnectIdentifier = originalSource.ConnectIdentifier;
            // Unlike the other constructors, the workflow reference is shared with the original
            // source and not copied.
            WorkFlow = originalSource.WorkFlow;
            
            // Plain string replace of the old root with the new root. Every occurrence is swapped,
            // not just a leading prefix, so a root string that also appears deeper in a path
            // changes it too.
            Paths = originalSource.Paths.Select(path => path.Replace(originalSource.Storage.RootPath, storage.RootPath)).ToArray();

            CommonPath = originalSource.CommonPath.Replace(originalSource.Storage.RootPath, storage.RootPath);
        }

        /// <summary>
        /// Constructor to create a SourceNode that simulates a destination that is attributed to a source
        /// Used to cascade sources per destination
        /// Do not bind destination node and source node.
        /// </summary>
        /// <param name="destinationNode">The UI destination node</param>
        /// <param name="finalDestinationPath">The path the source is copied too</param>
        public SourceNode(DestinationNode destinationNode, string finalDestinationPath)
        {
            CreationTime = destinationNode.CreationTime;
            Identifier = destinationNode.Identifier;
            DisplayLabel = destinationNode.DisplayLabel;
            NodeType = NodeType.FOLDER;
            Paths = [finalDestinationPath];
            CommonPath = finalDestinationPath;
            Storage = destinationNode.Storage;
        }

        /// <summary>
        /// Constructor used to create a SourceNode that simulates a destination attributed to a specific source.
        /// Used to cascade sources per destination.
        /// Makes a copy of the source node with the destinationPath appended to it for correctly constructing destination nodes for each source based on destination.
        /// Do not bind destination node and source node.
        /// </summary>
        /// <param name="destinationNode">The UI destination node</param>
        /// <param name="originalSource">The original source node</param>
        /// <param name="originalFolder">
        /// To help get the catch-all/collection folder.
        /// Is calculated by taking the Path of the source, subtracting the Source Root of the source,
        /// and the file itself from the string. Resulting in a string like: ".../PHOTOS / Client A" given the source (".../PHOTOS / Client A/Summer holiday.jpg").
        /// </param>
        public SourceNode(DestinationNode destinationNode, SourceNode originalSource, string originalFolder)
        {
            Storage = destinationNode.Storage ?? throw new ArgumentNullException("Node is null");
            Identifier = Guid.NewGuid();
            CreationTime = destinationNode.CreationTime;
            StandardLabel = originalSource.StandardLabel;
            CalculatedLabel = originalSource.CalculatedLabel;
            IsStandardLabel = originalSource.IsStandardLabel;
            DisplayLabel = destinationNode.DisplayLabel; // Should be the folder collection name, else we lose this when we start copy
            CascadingSourceLabel = originalSource.DisplayLabel; // CascadingLabel is the file/folder name
            OriginalDestinationId = destinationNode.Identifier;
            NodeType = originalSource.NodeType;

            var paths = new List<string>();
            foreach (var sourcePath in originalSource.Paths)
            {
                var sourcePathSplit = sourcePath.Split(System.IO.Path.DirectorySeparatorChar);
                // Only the last path segment is kept and placed under the destination folder. A
                // path that ends in a separator gives an empty segment, which resolves to the
                // destination folder itself.
                paths.Add(System.IO.Path.Combine(destinationNode.Path, sourcePathSplit.Last()));
            }

            Paths = paths.ToArray();
            ConnectIdentifier = Guid.NewGuid();

            // Plain concatenation, so originalFolder has to bring its own leading separator.
            CommonPath = destinationNode.Path + originalFolder;
            WorkFlow = originalSource.WorkFlow?.DeepCopy().WithDefaultPatterns();

            if (originalSource.NodeType.In(NodeType.FILE, NodeType.FOLDER))
            {
                // Only file and folder sources get an image path; collections and roots leave it
                // null.
                CascadingNodeImagePath = originalSource.Paths[0];
            }
        }

        public void NotifyDone()
        {
            // Notifications are sent only when they are enabled in settings and the OS version
            // value is 13 or higher.
            if (OffShootSettings.SettingProvider.Instance.GetValue<bool>("NotificationEnabled") &&
                (int)OffShootSettings.SettingProvider.Instance.OSVersion >= 13)
            {
                ProcessTransferFinishedNotification();
            }
        }

        private void ProcessTransferFinishedNotification()
        {
            try
            {
                if (StateToNotify != NodeNotifyingState.NONE)
                {
                    NotificationHelper.SendNotification(
                        OffShootSettings.SettingProvider.Instance.OSVersion,
                        OffShootSettings.SettingProvider.Instance.AppName,
                        NotificationName,
                        NotificationStatusDescription, 
                        new Uri(OffShootSettings.SettingProvider.CompleteLogoPath));
                }
            }
            catch (Exception ex)
            {
                // Notification failures are logged and swallowed so they cannot break the end of a
                // copy.
                _logger.Error("Exception occured while trying to send a notification: " + ex.Message);
            }
        }

        public string NotificationName
        {
            get
            {
                if (!IsStandardLabel)
                {
                    return DisplayLabel;
                }
                
                switch (NodeType)
                {
                    case NodeType.ROOT:
                        if (string.IsNullOrEmpty(DisplayLabel))
                        {
                            return Storage.VolumeName;
                        }
                        else
                        {
                            return DisplayLabel;
                        }
                    case NodeType.FILE:
                        if (string.IsNullOrEmpty(DisplayLabel))
                        {
                            // Takes the text after the last backslash. If there is no backslash,
                            // LastIndexOf returns -1 and the whole path is returned.
                            return Paths[0].Substring(Paths[0].LastIndexOf("\\") + 1) ?? "";
                        }
                        else
                        {
                            return DisplayLabel;
                        }
                    case NodeType.FOLDER:
                        if (string.IsNullOrEmpty(DisplayLabel))
                        {
                            return Paths[0].Substring(Paths[0].LastIndexOf("\\") + 1) ?? "";
                        }
                        else
                        {
                            return DisplayLabel;
                        }
                    case NodeType.FILECOLLECTION:  // Included in notifications because you can link collections to destinations
                    case NodeType.FOLDERCOLLECTION:  // Included in notifications because you can link collections to destinations
                    case NodeType.MIXEDCOLLECTION:  // Included in notifications because you can link collections to destinations
                        return DisplayLabel;
                    default:  // All others we probably don't want to notify
                        return string.Empty;
                }           
            }
        }

        private string NotificationStatusDescription
        {
            get
            {
                switch (StateToNotify)
                {
                    case NodeNotifyingState.COMPLETED:
                        return "Completed";
                    case NodeNotifyingState.WARNINGS:
                        return "Warnings";
                    case NodeNotifyingState.FAILED:
                        return "Failed";
                    default:
                        return string.Empty;
                }
            }
        }
    }
}
