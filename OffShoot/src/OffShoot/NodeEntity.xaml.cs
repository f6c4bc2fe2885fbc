using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Timers;
using Timer = System.Timers.Timer;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using BusinessLogic.Engine;
using IBusinessLogic.Entities.Nodes;
using IBusinessLogic.Entities.Storage;
using IBusinessLogic.Entities.WorkFlow;
using Localization;
using OffShoot;
using OffShoot.Adorners;
using OffShoot.Converters;
using OffShoot.UiUtils;
using OffShootSettings;
using Resources.Types;
using FenleNex.Win.SharedDependencies.Utilities.Formatting;

namespace OffShoot
{
    [SuppressMessage("Interoperability", "CA1416:Validate platform compatibility", Justification = "<Pending>")]
    public partial class NodeEntity :
            UserControl,
            INotifyPropertyChanged
    {
        private static readonly log4net.ILog _logger = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private EllipsisConverter _ellipsisConverter = new EllipsisConverter();

        /// <summary>
        /// Can be used to store an action to allow unsubscribe from the properychanged event
        /// when the datacontext is not disconnected.
        /// The action must be defined in the overridden DataContextChanged
        /// This is for obvious performance reasons.
        /// </summary>
        protected Action UnsubscribePropertyChanged;

        public event PropertyChangedEventHandler PropertyChanged;

        private Visibility _cascadeArrowVisibility = Visibility.Collapsed;
        private Visibility _cascadingPlusVisibility = Visibility.Collapsed;

        public bool Editing = false;

        protected const Int32 EllipsisCutoffLength = 26;
        private CascadingGroupPosition _cascadingGroupPosition = CascadingGroupPosition.NONE;
        private bool _dragging = false;
        private bool _isActive;
        private bool _isCascadingDropAllowed;

        private string _nodeContentInfo;
        private DragAdorner _adorner;
        private Timer cascadingTimer;

        public NodeEntity()
        {
            InitializeComponent();
            // Cancels the text drag that WPF would start when selected label text is dragged. A
            // drag across the tile is then left to the node and file drag handling.
            DataObject.AddCopyingHandler(CustomLabel, (sender, e) => { if (e.IsDragDrop) e.CancelCommand(); });

            this.DataContextChanged += NodeEntity_DataContextChanged;

            this.IsActive = false;
            this.IsCascadingDropAllowed = false;
        }

        public NodeAdorner CreateAndRenderAdorner()
        {
            var adorner = new NodeAdorner(this.Image, (this.DataContext as Node).LabelType, ConvertedStandardLabel, this.AutoLabel.Text, this.CustomLabel.Text, this.NodeContentInfo);
            this.RenderGrid.Children.Add(adorner);
            // Runs a layout pass at Render priority before returning, so the adorner is laid out
            // by the time the caller uses it.
            this.Dispatcher.Invoke(new Action(() => { this.RenderGrid.UpdateLayout(); }), System.Windows.Threading.DispatcherPriority.Render);

            return adorner;
        }

        public bool Dragging
        {
            get => _dragging;
            set
            {
                if (_dragging != value)
                {
                    _dragging = value;
                    if (!_dragging)
                    {
                        // Leaving the drag state removes whatever CreateAndRenderAdorner added to
                        // RenderGrid. Setting the same value again does nothing.
                        this.RenderGrid.Children.Clear();
                    }
                }
            }
        }

        /// <summary>
        /// Binds both menus to the new node and listens for its changes and its disposal.
        /// When DataContext is not a Node, only the menus are updated.
        /// </summary>
        protected virtual void NodeEntity_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var node = this.DataContext as Node;
            if (e.OldValue is Node oldNode)
            {
                oldNode.PropertyChanged -= Node_PropertyChanged;
                oldNode.Disposed -= Node_Disposed;
            }
            this.NodeEntityMenu.DataContext = node;
            this.NodeEntityMenu.EditDiskLabelClicked -= NodeEntityMenu_EditDiskLabelClicked;
            this.NodeEntityMenu.EditDiskLabelClicked += NodeEntityMenu_EditDiskLabelClicked;
            this.NodeEntityMenu.MouseMove -= NodeEntityMenu_MouseMove;
            this.NodeEntityMenu.MouseMove += NodeEntityMenu_MouseMove;

            this.NodeEntityMenuRightClick.SetAsContextMenu();
            NodeEntityMenuRightClick.DataContext = node;
            NodeEntityMenuRightClick.EditDiskLabelClicked -= NodeEntityMenu_EditDiskLabelClicked;
            NodeEntityMenuRightClick.EditDiskLabelClicked += NodeEntityMenu_EditDiskLabelClicked;
            NodeEntityMenuRightClick.MouseMove -= NodeEntityMenu_MouseMove;
            NodeEntityMenuRightClick.MouseMove += NodeEntityMenu_MouseMove;

            if (node == null)
            {
                return;
            }

            node.PropertyChanged += Node_PropertyChanged;

            // The action captures this node. It can still detach from it after DataContext has
            // become the disconnected placeholder and the node can no longer be reached through
            // it.
            UnsubscribePropertyChanged = () =>
            {
                node.PropertyChanged -= Node_PropertyChanged;
            };

            node.Disposed += Node_Disposed;

            // Icons and content text are computed right away for the new node, since no property
            // change has come from it yet.
            this.SetCascadingIcons();
            this.SetNodeContentInfo(IsActive);
        }

        /// <summary>
        /// Detaches from a disposed node so it no longer updates this tile.
        /// </summary>
        protected void Node_Disposed(object sender, EventArgs e)
        {
            (sender as Node).PropertyChanged -= Node_PropertyChanged;
        }

        protected void NodeEntityMenu_MouseMove(object sender, MouseEventArgs e)
        {
            //By handling this event we ensure the parent mouse hover
            //events are suppressed from context menus or the
            //edit label menu.
            e.Handled = true;
        }

        private void NodeEntityMenu_EditDiskLabelClicked(object sender, EventArgs e)
        {
            if (!ReferenceEquals(DataContext, BindingOperations.DisconnectedSource))
            {
                // With a custom label in use, this action clears it. Otherwise the custom label is
                // seeded from the auto label, or from the standard label when the auto label is
                // empty. It is then focused, and the whole text gets selected for overwriting.
                if ((DataContext as Node).LabelType == LabelType.CUSTOM)
                {
                    (DataContext as Node).CustomLabel = null;
                }
                else
                {
                    if (!String.IsNullOrEmpty((DataContext as Node).AutoLabel))
                    {
                        (DataContext as Node).CustomLabel = (DataContext as Node).AutoLabel;
                    }
                    else
                    {
                        (DataContext as Node).CustomLabel = (DataContext as Node).StandardLabel;
                    }
                    Keyboard.Focus(this.CustomLabel);
                }
            }
        }

        protected void Node_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (sender == null)
            {
                return;
            }
            switch (e.PropertyName)
            {
                case nameof(Node.NodeType):
                    NotifyPropertyChanged(nameof(DiskImage));
                    break;
                case nameof(Node.AutoLabel):
                case nameof(Node.CustomLabel):
                    this.SetToolTips();
                    break;
                case nameof(Node.Paths):
                case nameof(Node.BytesAvailable):
                case nameof(Node.TotalBytesToCopy):
                case nameof(Node.StandardLabel):
                    // These updates are queued onto the application dispatcher at Normal priority.
                    // When there is no current Application, nothing is updated.
                    Application.Current?.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
                    {
                        this.SetNodeContentInfo(IsActive);

                        NotifyPropertyChanged(nameof(ConvertedStandardLabel));

                    }));
                    break;
                case nameof(Node.IsInReview):
                    NotifyPropertyChanged(nameof(BorderActive));
                    break;
                case nameof(Node.CascadingNodes):
                case nameof(Node.ParentCascadingNode):
                    this.SetCascadingIcons();
                    this.SetCascadingGroupPosition();
                    break;
                default:
                    break;
            }
        }

        public bool IsActive
        {
            get => _isActive;
            set
            {
                this._isActive = value;
                NotifyPropertyChanged(nameof(IsActive));
                NotifyPropertyChanged(nameof(BorderActive));
            }
        }

        public bool IsCascadingDropAllowed
        {
            get => _isCascadingDropAllowed;
            set
            {
                this._isCascadingDropAllowed = value;
                NotifyPropertyChanged(nameof(IsCascadingDropAllowed));
            }
        }

        public bool BorderActive
        {
            // The border shows while the tile is hovered or while the node is in review.
            get => IsActive || (!ReferenceEquals(DataContext, BindingOperations.DisconnectedSource) && (DataContext as Node).IsInReview);
        }

        /// <summary>
        /// Recomputed on every read. The NodeType notification makes the binding read it again.
        /// </summary>
        public BitmapImage DiskImage => DetermineDiskImage();

        public string NodeContentInfo
        {
            get => _nodeContentInfo;
            set
            {
                _nodeContentInfo = value;
                NotifyPropertyChanged(nameof(NodeContentInfo));
            }
        }

        public string ConvertedStandardLabel
        {
            get
            {
                if (!ReferenceEquals(DataContext, BindingOperations.DisconnectedSource))
                {
                    var node = DataContext as Node;
                    // Only a local Drive that is neither a UNCDrive nor a CloudDrive gets its root
                    // path appended. The suffix starts with a space and is joined with another,
                    // e.g. label "CARD_A" and root "E:\" give "CARD_A  (E:\)". With no suffix the
                    // result is "CARD_A " with a trailing space.
                    var path = (node.Storage is Drive && !(node.Storage is UNCDrive) && !(node.Storage is CloudDrive) ? " (" + node.Storage.RootPath + ")": string.Empty);
                    
                    // Sources show the bare label; unused disks and destinations show their root too.
                    if (node.Location != NodeLocation.DESTINATIONS && node.Location != NodeLocation.UNUSED) //No brackets for sources
                    {
                        return node.StandardLabel;
                    }
                    else //Destinations and unused disks
                    {
                        return node.StandardLabel + " " + path;
                    }
                }
                return null;
            }
        }

        protected virtual BitmapImage DetermineDiskImage()
        {
            if (!ReferenceEquals(DataContext, BindingOperations.DisconnectedSource))
            {
                return UIDefines.DetermineNodeImage(DataContext as Node);
            }
            return null;
        }

        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected virtual void SetNodeContentInfo(bool isActive)
        {
            if (!ReferenceEquals(DataContext, BindingOperations.DisconnectedSource))
            {
                var node = DataContext as Node;
                var bucket = node.Storage as Bucket;
                if (bucket != null)
                {
                    NodeContentInfo = bucket.OptionalPath;
                }
                else if (node.TotalBytesToCopy == -1)
                {
                    NodeContentInfo = Localized.SizeCalculating;
                }
                else if (node.TotalBytesToCopy > 0)
                {
                    NodeContentInfo = node.TotalBytesToCopy.FormatAsExplorerFileSize();
                }
                else
                {
                    NodeContentInfo = string.Empty;
                }
                // A tooltip with the full standard label is set only when there are no Paths and
                // the truncated display label differs from it. Once set, it is not removed here.
                if (node.Paths == null && TruncateWithEllipsis(node.DisplayLabel) != node.StandardLabel)
                {
                    var toolTip = new ToolTip();
                    toolTip.Content = node.StandardLabel;
                    ToolTip = toolTip;
                }
            }
            else
            {
                // A disconnected DataContext means this tile no longer shows its node, so the last
                // subscribed node is detached here.
                UnsubscribePropertyChanged.Invoke();
            }
        }

        protected virtual void SetToolTips()
        {
            if (!ReferenceEquals(DataContext, BindingOperations.DisconnectedSource))
            {
                var node = DataContext as Node;

                this.AutoLabel.ToolTip = new ToolTip() { Content = node.AutoLabel };
                this.CustomLabel.ToolTip = new ToolTip() { Content = node.CustomLabel };
            }
        }

        protected override void OnMouseEnter(MouseEventArgs e)
        {
            if (!e.Handled)
            {
                IsActive = true;
                this.SetNodeContentInfo(IsActive);
                this.SetToolTips();
                e.Handled = true;
            }
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            // While a drag is in progress, the tile stays highlighted when the pointer leaves.
            if (!e.Handled && !Dragging)
            {
                IsActive = false;
                this.SetNodeContentInfo(IsActive);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Any click on the tile clears the storage's new flag.
        /// </summary>
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            RemoveNewLabel();
        }

        protected override void OnMouseRightButtonDown(MouseButtonEventArgs e)
        {
            RemoveNewLabel();
            NodeEntityMenuRightClick.ShowMenu();
        }

        private void RemoveNewLabel()
        {
            if (!ReferenceEquals(DataContext, BindingOperations.DisconnectedSource))
            {
                (DataContext as Node).Storage.IsNew = false;
            }
        }

        private void UserControl_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var diskbrowsemode = SettingProvider.Instance.GetValue<DiskBrowseMode>("DiskBrowseMode");

            if (!ReferenceEquals(DataContext, BindingOperations.DisconnectedSource))
            {
                // Unused disks, buckets, or any disk while browsing is off open the node in
                // Explorer. Sources and destinations follow the browse mode; any mode other than
                // the folder or ingest browser does nothing.
                if ((DataContext as Node).Location == NodeLocation.UNUSED || diskbrowsemode == DiskBrowseMode.WINDOWS_EXPLORER || (DataContext as Node).Storage is Bucket)
                {
                    if (e.ChangedButton == MouseButton.Left)
                    {
                        // A double click while the custom label has focus does not open Explorer.
                        if (!this.CustomLabel.IsFocused)
                        {
                            try
                            {
                                (DataContext as Node).ShowInExplorer();
                            }
                            catch
                            {
                                //Ignore - i.e. don't throw an error. Fast ingest etc. can delete whats in the target folder, and then the popup wont show because
                                //the folder doesn't exist any more. We can fail silently as we were unable to show that folder anyway.
                            }

                            return;
                        }
                    }
                }
                else
                {
                    if (diskbrowsemode == DiskBrowseMode.FOLDER_BROWSER)
                    {
                        BrowseDisks.BrowseSourceFolder(DataContext as Node);
                        return;
                    }
                    if (diskbrowsemode == DiskBrowseMode.INGEST_BROWSER)
                    {
                        BrowseDisks.BrowseIngest(DataContext as Node);
                        return;
                    }
                }
            }
        }

        private void EjectDrive_Click(object sender, RoutedEventArgs e)
        {
            if (!ReferenceEquals(DataContext, BindingOperations.DisconnectedSource))
            {
                (DataContext as Node).Storage.Eject();
            }
        }

        protected string TruncateWithEllipsis(string value)
        {
            // The 26-character cutoff is passed to the converter as its parameter.
            return _ellipsisConverter.Convert(value, null, EllipsisCutoffLength, null)?.ToString();
        }

        private void ClearKeyBoardFocus()
        {
            // Focus moves to a zero-size text box. This takes focus away from CustomLabel and so
            // raises its lost-focus validation.
            Keyboard.Focus(ClearFocusTextBox);
        }

        protected virtual void AutoLabel_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (!ReferenceEquals(DataContext, BindingOperations.DisconnectedSource))
            {
                // Without a review that uses a label pattern, a click copies the auto label into
                // the custom label for editing. With one, the review panel is shown instead.
                if ((DataContext as Node).WorkFlow == null || (DataContext as Node).WorkFlow.SourceReview == null || !(DataContext as Node).WorkFlow.LabelPatternIsUsed)
                {
                    (DataContext as Node).CustomLabel = (DataContext as Node).AutoLabel;
                    Keyboard.Focus(CustomLabel);
                }
                else
                {
                    if ((DataContext as Node).WorkFlow != null)
                    {
                        //Make sure the review panel is visible if the label pattern is used, and doubleclicked.
                        WorkFlowProvider.Instance.ReviewVisible = true;
                    }
                }
            }
            e.Handled = true;
        }

        protected virtual void StandardLabel_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (!ReferenceEquals(DataContext, BindingOperations.DisconnectedSource))
            {
                if ((DataContext as Node).WorkFlow == null || (DataContext as Node).WorkFlow.SourceReview == null || !(DataContext as Node).WorkFlow.LabelPatternIsUsed)
                {
                    (DataContext as Node).CustomLabel = (!string.IsNullOrEmpty((DataContext as Node).CalculatedSourceLabel) ? (DataContext as Node).CalculatedSourceLabel : (DataContext as Node).StandardLabel);
                    Keyboard.Focus(CustomLabel);
                }
            }
            e.Handled = true;
        }

        private void CustomLabel_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            Editing = true;
            var t = sender as TextBox;
            if (t != null)
            {
                t.SelectAll();
            }
        }

        private void CustomLabel_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            Editing = false;
            if (!ReferenceEquals(DataContext, BindingOperations.DisconnectedSource))
            {
                var node = this.DataContext as Node;
                node.ValidateCustomLabelAgainstStandardLabel(CustomLabel.Text);
            }
        }

        private void CustomLabel_KeyDown(object sender, KeyEventArgs e)
        {
            if (!ReferenceEquals(DataContext, BindingOperations.DisconnectedSource))
            {
                var node = this.DataContext as Node;
                if (e.Key == Key.Enter || e.Key == Key.Return)
                {
                    // Moving focus off the box pushes its text into the bound CustomLabel (a
                    // TextBox text binding updates on focus loss) and runs the lost-focus
                    // validation. That way the check below sees the text just typed.
                    ClearKeyBoardFocus();
                    if (!string.IsNullOrWhiteSpace(node.CustomLabel))
                    {
                        node.AutoMoveToSource = true; //Hurry up and move from an intermediate disk to a source. (if Auto move is selected)
                    }
                }
                else if (e.Key == Key.Escape)
                {
                    // The text is restored from the node before focus leaves. The update on focus
                    // loss then writes back the unchanged label instead of the abandoned edit.
                    this.CustomLabel.Text = node.CustomLabel;
                    ClearKeyBoardFocus();
                }
            }
        }

        private void CustomLabel_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            // Marking the tunnelling key-up as handled keeps key releases made while typing from
            // reaching KeyUp handlers on this tile and its parents.
            e.Handled = true;
        }

        public void SetCascadingIcons()
        {
            this.CascadeArrowVisibility = this.SetCascadeArrowVisibility();
            this.CascadingPlusVisibility = this.SetCascadingPlusVisibility();
        }

        private Visibility SetCascadeArrowVisibility()
        {
            //If disk is first and part of group.
            if (!ReferenceEquals(DataContext, BindingOperations.DisconnectedSource))
            {
                var node = DataContext as Node;
                // index is null when there is no parent, and null == 0 is false. Only the first
                // entry of the parent's list gets the arrow.
                var index = node.ParentCascadingNode?.CascadingNodes.IndexOf(node);
                if (index == 0)
                {
                    return Visibility.Visible;
                }
                else
                {
                    return Visibility.Collapsed;
                }
            }
            else
            {
                return Visibility.Collapsed;
            }
        }

        private Visibility SetCascadingPlusVisibility()
        {
            //If disk is not first and part of a group
            if (!ReferenceEquals(DataContext, BindingOperations.DisconnectedSource))
            {
                var node = DataContext as Node;
                var index = node.ParentCascadingNode?.CascadingNodes.IndexOf(node);
                // Any node with a parent that is not first in the list gets the plus. This
                // includes a node missing from the list (index -1).
                if (node.ParentCascadingNode != null && index != 0)
                {
                    return Visibility.Visible;
                }
                else
                {
                    return Visibility.Collapsed;
                }
            }
            else
            {
                return Visibility.Collapsed;
            }
        }

        public Visibility CascadeArrowVisibility
        {
            // The getter recomputes from the node instead of reading the stored value. The
            // notification therefore makes bindings pick up the current state.
            get => SetCascadeArrowVisibility();
            set
            {
                this._cascadeArrowVisibility = value;
                NotifyPropertyChanged(nameof(CascadeArrowVisibility));
            }
        }

        public Visibility CascadingPlusVisibility
        {
            get => SetCascadingPlusVisibility();
            set
            {
                this._cascadingPlusVisibility = value;
                NotifyPropertyChanged(nameof(CascadingPlusVisibility));
            }
        }

        /// <summary>
        /// With no parent, a node is NonCascading without children and SingleFirst with them. With
        /// a parent whose list is [A, B, C], C is SingleLast if it has no children of its own. A
        /// and B are Middle, and so is C if it has children.
        /// </summary>
        public void SetCascadingGroupPosition()
        {
            if (!ReferenceEquals(DataContext, BindingOperations.DisconnectedSource))
            {
                var node = DataContext as Node;
                if (node.ParentCascadingNode == null) //If disk is first and part of group.
                {
                    //If this is first, and has no child nodes, its IS intermediate disk only.
                    if (node.CascadingNodes.Count == 0)
                    {
                        this.CascadingGroupPosition = CascadingGroupPosition.NONE;
                    }
                    else //It has one or more children
                    {
                        this.CascadingGroupPosition = CascadingGroupPosition.TOP;
                    }
                    return;
                }
                // A parent with an empty list does not hold this node, so the node is treated as
                // not grouped.
                if (node.ParentCascadingNode.CascadingNodes.Count > 0) //disk has parent = not first in list and part of a group
                {
                    if (node.ParentCascadingNode.CascadingNodes.Count == 1 ||
                            node.ParentCascadingNode.CascadingNodes.Last() == node) //Disk is last in the list
                    {
                        //Check whether node has any cascading nodes of its own!
                        if (node.CascadingNodes.Count == 0) //no, so set group position as last.
                        {
                            this.CascadingGroupPosition = CascadingGroupPosition.BOTTOM;
                            return;
                        }
                        //otherwise (if it does have cascading children) fall through to set 'middle';
                    }
                    this.CascadingGroupPosition = CascadingGroupPosition.MIDDLE;
                }
                else
                {
                    //Remainder - the parent has no cascading nodes, so not part of a group.
                    this.CascadingGroupPosition = CascadingGroupPosition.NONE;
                }
            }
        }

        public CascadingGroupPosition CascadingGroupPosition
        {
            get => _cascadingGroupPosition;
            set
            {
                this._cascadingGroupPosition = value;
                NotifyPropertyChanged(nameof(CascadingGroupPosition));
            }
        }

        #region Explorer file drag
        protected override void OnDragLeave(System.Windows.DragEventArgs e)
        {
            //Clear cascade node if it hasnt already happened - mouse could have moved away and timer not have
            //triggered
            this.cascadingTimer?.Dispose();

            this.IsCascadingDropAllowed = false;

            //Remove adorner only if its an explorer drag (otherwise we're still in a node drag)
            if (_adorner is ExplorerDragAdorner)
                this.RemoveAdorner();
        }

        protected override void OnDragEnter(System.Windows.DragEventArgs e)
        {
            //Display adorner if we're dragging from explorer (not from another node)
            //NB this handles validation - invalid drags are ignored
            IsCascadingDropAllowed = false;
            string msgPath = null; //Message shown when the explorer drag is invalid, or null if not applicable

            Node sourceNode = null; //Source or intermediate node being dragged from (null if explorer file drag)

            if (!e.Handled)
            {
                string[] fileLocation = null;

                try
                {
                    // A drag of another tile carries "NodeEntity" data. Explorer drags carry
                    // FileDrop paths.
                    sourceNode = (e.Data.GetData("NodeEntity") as NodeEntity)?.DataContext as Node;

                    fileLocation = (string[])e.Data.GetData(DataFormats.FileDrop);
                }
                catch (COMException explorerCom)
                {
                    //If path is too long we get an exception (without this path couldn't be displayed)
                    if (explorerCom.Message.StartsWith("The data area passed to a system call is too small", StringComparison.OrdinalIgnoreCase))
                        msgPath = Localization.Localized.DropFromExplorerNotAllowedPathTooLong; //Show invalid drag
                }
                catch
                {
                    //Ignore invalid drags
                }

                //show adorner if dragging a disk/folder (but not if already shown, otherwise we get two!)
                //also we don't want to show if we're dragging a node as well, so check for null sourceNode
                if (_adorner == null && sourceNode == null)
                {
                    if (msgPath != null)
                    {
                        this.AddAdorner(new ExplorerDragAdorner(this, msgPath));
                    }
                    else if (fileLocation != null)
                    {
                        this.AddAdorner(new ExplorerDragAdorner(this, fileLocation)); //Show valid drag (valid file location array in explorer file drag )
                    }
                }
            }

            //Set up cascading timer as normal - dragdrop action dependant on node being dragged from (e.g. explorer file)

            //Start timer so that dragging over node for a period will initiate a cascade drop
            var referenceNode = DataContext as Node;

            //The filters below cannot be placed in the window_previewdraggingover handler, because that checks for dragging over a nodentity only
            //which will get called even when dragging over a blank section of the intermediate panel where we are checking for additions
            if (referenceNode.CascadingFromAllowed)
            {
                // Starts the hover timer only for a node drag whose source has no parent, has no
                // cascading children and is not this disk. For an Explorer file drag sourceNode is
                // null, so "null == 0" is false and no timer starts.
                if (sourceNode?.ParentCascadingNode == null && sourceNode?.CascadingNodes.Count == 0 && sourceNode != referenceNode)  //only if not the same disk or previously cascaded from this disk!
                {
                    this.SetTimer();
                    this.cascadingTimer.Start();
                }
            }

            e.Handled = true;
        }

        protected override void OnDrop(System.Windows.DragEventArgs e)
        {
            this.cascadingTimer?.Dispose();

            // A drop is acted on only after the hover timer has fired for this drag.
            if (this.IsCascadingDropAllowed)
            {
                var dropped = (e.Data.GetData("NodeEntity") as NodeEntity)?.DataContext as Node;
                var droppedOn = DataContext as Node;
                LANRINIAEngineProvider.Instance.SetCascadingFrom(droppedOn, dropped);
                e.Handled = true;
            }

            // The flag is cleared after every drop, whether or not a cascade was made.
            this.IsCascadingDropAllowed = false;

            //Remove adorner only if explorer file drag
            if (_adorner is ExplorerDragAdorner)
                this.RemoveAdorner();
        }

        protected override void OnDragOver(System.Windows.DragEventArgs e)
        {
            // Keeps the adorner under the pointer while dragging.
            if (_adorner != null)
            {
                Point position = e.GetPosition(this);
                _adorner.SetPosition(position);
            }
        }

        private void SetTimer()
        {
            // A node must hover over this tile for 500 ms before a drop is accepted as a cascade.
            if (this.cascadingTimer != null)
            {
                this.cascadingTimer.Elapsed -= this.CascadingTimerElapsed;
                this.cascadingTimer.Dispose();
            }
            this.cascadingTimer = new Timer(500); //Half a second
            cascadingTimer.Elapsed += this.CascadingTimerElapsed;
            cascadingTimer.AutoReset = true; //start timer repeats until stopped.
            cascadingTimer.Enabled = true;
        }

        private void CascadingTimerElapsed(Object source, ElapsedEventArgs e)
        {
            //Cancel timer event, because the event may have fired after a cascading event,
            //so need to stop the timer so doesn't trigger this node to become an intermediate again.
            this.cascadingTimer.Elapsed -= this.CascadingTimerElapsed;

            //Mark for acceptance of drop
            this.cascadingTimer.Dispose();
            // Elapsed runs on a thread-pool thread, so this change notification is raised off the
            // UI thread.
            this.IsCascadingDropAllowed = true;
        }

        //Adding an adorner means drag/drop operations can also show a footer etc.
        private void AddAdorner(DragAdorner adorner)
        {
            // Only one adorner is shown at a time. A second add is ignored, which keeps repeated
            // drag-enters from stacking them.
            if (_adorner == null)
            {
                _adorner = adorner;
                AdornerLayer.GetAdornerLayer(this).Add(_adorner);

                Point position = Mouse.GetPosition(this);
                _adorner.SetPosition(position);
            }
        }

        private void RemoveAdorner()
        {
            if (_adorner != null)
            {
                AdornerLayer.GetAdornerLayer(this).Remove(_adorner);
                _adorner = null;
            }
        }

        #endregion

    }
}
