using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using IBusinessLogic.Entities.Node;
using IBusinessLogic.Entities.Storage;
using IBusinessLogic.Entities.WorkFlow;
using FenleNex.Win.SharedDependencies.Utilities.ExtendedClasses;
using FenleNex.Win.SharedDependencies.Utilities.FileSystem;

namespace IBusinessLogic.Entities.Nodes
{
    /// <summary>
    /// A drive, folder, file or collection of them as the user sees it in the unused, source and
    /// destination lists: a storage plus the selected paths on it, with its labels. Copies are made
    /// from <see cref="SourceNode"/> and <see cref="DestinationNode"/>, which are built from it.
    /// </summary>
    public partial class Node : INode, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raised when the node is taken away for good (e.g. its storage was removed).
        /// </summary>
        public event EventHandler Disposed;

        public Guid Identifier { get; private set; }

        public IStorage Storage { get; private set; }

        private string[] _paths;
        /// <summary>
        /// The selected paths; a drive node has the drive root.
        /// </summary>
        public string[] Paths
        {
            get => _paths;
            set
            {
                _paths = value;
                CommonPath = FileFolderHelper.GetCommonPath(_paths);
                NodeType = DetermineNodeType(Storage, _paths);
                NotifyPropertyChanged();
                NotifyPropertyChanged(nameof(StandardLabel));
                NotifyPropertyChanged(nameof(DisplayLabel));
            }
        }

        public string CommonPath { get; private set; }

        public NodeType NodeType { get; private set; }

        private NodeLocation _location;
        /// <summary>
        /// The list the node is in. Moving it stamps the moment, which dates what is copied from it.
        /// </summary>
        public NodeLocation Location
        {
            get => _location;
            set
            {
                if (_location != value)
                {
                    _location = value;
                    LocationSet = new CustomDateTime();
                    NotifyPropertyChanged();
                }
            }
        }

        public CustomDateTime LocationSet { get; set; }

        /// <summary>
        /// The label the node has by itself: the volume name of a drive, the name of a file or
        /// folder, the name of the common folder of a collection.
        /// </summary>
        public string StandardLabel
        {
            get
            {
                if (NodeType == NodeType.ROOT || Paths == null || Paths.Length == 0)
                {
                    return Storage?.VolumeName;
                }

                var path = Paths.Length == 1 ? Paths[0] : CommonPath;
                var name = Path.GetFileName(path?.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                return string.IsNullOrEmpty(name) ? Storage?.VolumeName : name;
            }
        }

        private string _autoLabel;
        /// <summary>
        /// A label made from the label pattern of the workflow.
        /// </summary>
        public string AutoLabel
        {
            get => _autoLabel;
            set
            {
                if (_autoLabel != value)
                {
                    _autoLabel = value;
                    NotifyPropertyChanged();
                    NotifyPropertyChanged(nameof(DisplayLabel));
                    NotifyPropertyChanged(nameof(CalculatedSourceLabel));
                }
            }
        }

        private string _customLabel;
        /// <summary>
        /// The label the user typed.
        /// </summary>
        public string CustomLabel
        {
            get => _customLabel;
            set
            {
                if (_customLabel != value)
                {
                    _customLabel = value;
                    NotifyPropertyChanged();
                    NotifyPropertyChanged(nameof(DisplayLabel));
                    NotifyPropertyChanged(nameof(CalculatedSourceLabel));
                    NotifyPropertyChanged(nameof(LabelType));
                }
            }
        }

        public LabelType LabelType
        {
            get
            {
                if (!string.IsNullOrEmpty(CustomLabel))
                {
                    return LabelType.CUSTOM;
                }

                return string.IsNullOrEmpty(AutoLabel) ? LabelType.STANDARD : LabelType.AUTO;
            }
        }

        /// <summary>
        /// The label shown: the custom label, else the auto label, else the standard label.
        /// </summary>
        public string DisplayLabel
        {
            get
            {
                switch (LabelType)
                {
                    case LabelType.CUSTOM:
                        return CustomLabel;
                    case LabelType.AUTO:
                        return AutoLabel;
                    default:
                        return StandardLabel;
                }
            }
        }

        /// <summary>
        /// The source name the folder format and the reports use.
        /// </summary>
        public string CalculatedSourceLabel => DisplayLabel;

        private WorkFlowCopy _workFlow;
        public WorkFlowCopy WorkFlow
        {
            get => _workFlow;
            set
            {
                _workFlow = value;
                // The auto label is the workflow's label pattern, filled in for this node.
                AutoLabel = value != null && value.LabelPatternIsUsed ? value.GetLabelPattern(LocationSet ?? new CustomDateTime(), StandardLabel, 0) : null;
                NotifyPropertyChanged();
            }
        }

        private long _totalBytesToCopy;
        /// <summary>
        /// The size of what the node holds; -1 while it is being counted.
        /// </summary>
        public long TotalBytesToCopy
        {
            get => _totalBytesToCopy;
            set
            {
                if (_totalBytesToCopy != value)
                {
                    _totalBytesToCopy = value;
                    NotifyPropertyChanged();
                }
            }
        }

        private bool _isInReview;
        public bool IsInReview
        {
            get => _isInReview;
            set
            {
                if (_isInReview != value)
                {
                    _isInReview = value;
                    NotifyPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Asks the engine to move the node on to the sources as soon as it is labelled.
        /// </summary>
        public bool AutoMoveToSource { get; set; }

        /// <summary>
        /// Destinations that copy on from this destination once it is filled.
        /// </summary>
        public AsyncObservableCollection<Node> CascadingNodes { get; private set; } = new AsyncObservableCollection<Node>();

        private Node _parentCascadingNode;
        public Node ParentCascadingNode
        {
            get => _parentCascadingNode;
            set
            {
                if (_parentCascadingNode != value)
                {
                    _parentCascadingNode = value;
                    NotifyPropertyChanged();
                }
            }
        }

        private bool _cascadingFromAllowed;
        public bool CascadingFromAllowed
        {
            get => _cascadingFromAllowed;
            private set
            {
                if (_cascadingFromAllowed != value)
                {
                    _cascadingFromAllowed = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public Node(IStorage storage, string[] paths, string customLabel = null)
        {
            Identifier = Guid.NewGuid();
            Storage = storage ?? throw new ArgumentNullException(nameof(storage));
            Paths = paths;
            _customLabel = customLabel;
            LocationSet = new CustomDateTime();
            SetCascadeFromAllowed();
        }

        /// <summary>
        /// A destination may feed others while it is a writable destination that is not itself at
        /// the end of a chain of two.
        /// </summary>
        public void SetCascadeFromAllowed()
        {
            CascadingFromAllowed = Location == NodeLocation.DESTINATIONS
                && !Storage.WriteProtected
                && (ParentCascadingNode == null || ParentCascadingNode.ParentCascadingNode == null);
        }

        public void Dispose()
        {
            Disposed?.Invoke(this, EventArgs.Empty);
        }

        private static NodeType DetermineNodeType(IStorage storage, string[] paths)
        {
            if (paths == null || paths.Length == 0 || (paths.Length == 1 && FileFolderHelper.IsDiskRoot(paths[0])))
            {
                return NodeType.ROOT;
            }

            if (paths.Length == 1)
            {
                return storage.IsFile(paths[0]) ? NodeType.FILE : NodeType.FOLDER;
            }

            if (paths.All(storage.IsFile))
            {
                return NodeType.FILECOLLECTION;
            }

            return paths.All(storage.IsFolder) ? NodeType.FOLDERCOLLECTION : NodeType.MIXEDCOLLECTION;
        }

        protected void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
