/*
 * Hosts a drop area that lists nodes in NodeItemsControl and accepts new ones from three sources:
 * Explorer file drops, dragged NodeEntity controls, and a folder picker. Each route ends in
 * HandleSelectedOrDroppedItems, which passes the bound collection, the dragged node and the paths
 * to LANRINIAEngineProvider.Instance.HandleDroppedNode. The look follows the collection. While it
 * is empty, a dashed grey border and a plus logo show, and they turn blue with an arrow while an
 * allowed drag hovers; once it holds items, the border and logo are hidden and the list is shown.
 * Drag feedback uses one adorner at a time, held in _adorner on this control's adorner layer.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

using IBusinessLogic.Entities.Nodes;

using Localization;

using log4net;

using Microsoft.WindowsAPICodePack.Dialogs;

using OffShoot.Adorners;
using OffShoot.Dialogs;
using OffShoot.UiUtils;

using OffShootSettings;

using Resources;
using Resources.Types;

using BusinessLogic.Engine;

using FenleNex;
using FenleNex.Win.SharedDependencies;
using FenleNex.Win.SharedDependencies.Utilities.ExtendedClasses;

namespace OffShoot
{
    /// <summary>
    /// Interaction logic for DropZone.xaml.
    /// </summary>
    public partial class DropZone : UserControl
    {
        /// <summary>
        /// Logger named after the declaring type, used for drop and handling failures.
        /// </summary>
        private readonly static ILog _logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod()?.DeclaringType);
        public string Description { get; set; }
        /// <summary>
        /// Three looks of the border and centre logo: Disabled once items exist, DottedGrey while
        /// empty and idle, BlueSurrounded while an allowed drag hovers over an empty zone.
        /// </summary>
        private enum DropZoneVisibility
        {
            Disabled,
            DottedGrey,
            BlueSurrounded,
        }
        /// <summary>
        /// Mouse position relative to this control, set on left-button down and then updated on
        /// every drag move.
        /// </summary>
        private Point _startPoint;
        /// <summary>
        /// The one drag adorner currently shown; AddAdorner ignores new ones while it is set, so
        /// RemoveAdorner must run before another can appear.
        /// </summary>
        private DragAdorner? _adorner;
        /// <summary>
        /// Result of IsDropAllowed computed in OnDragEnter and reused by OnDragOver on every move
        /// until the next entry.
        /// </summary>
        private Boolean _dropAllowed;
        /// <summary>
        /// True when the current drag carries a NodeEntity rather than file paths; it selects Move
        /// over Copy in OnDragOver.
        /// </summary>
        private Boolean _draggingNode;

        static DropZone()
        {
            _ = new CommonOpenFileDialog();
        }

        public DropZone()
        {
            InitializeComponent();
            // Bindings in the XAML resolve against this control itself.
            DataContext = this;

            SetDropzoneVisibility(DropZoneVisibility.DottedGrey);

            // ItemsSource has no change event of its own, so a descriptor watch reports when a new
            // collection is assigned, and ItemsSourceChanged then subscribes to it.
            DependencyPropertyDescriptor dpd = DependencyPropertyDescriptor.FromProperty(ItemsControl.ItemsSourceProperty, typeof(ItemsControl));
            dpd?.AddValueChanged(NodeItemsControl, ItemsSourceChanged);
        }

        public void BrowseLocation_click(object sender, MouseButtonEventArgs e)
        {
            bool uncollection = false;
            AddSourceMode mode = SettingProvider.Instance.GetValue<AddSourceMode>("AddSourceMode");
            string?[]? selectedPaths = OpenDirectoryDialog();

            // With AddSourceMode INDEPENDENT, a plain click gives uncollection true and Alt+click
            // gives false; COLLECTION reverses this; any other mode leaves it false.
            if (mode == AddSourceMode.INDEPENDENT) 
            { 
                uncollection = (Keyboard.Modifiers & ModifierKeys.Alt) != ModifierKeys.Alt;
            }
            else if (mode == AddSourceMode.COLLECTION) 
            {
                uncollection = (Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt;
            }

            // Paths stay null when the dialog is cancelled and are still passed on, with no
            // dropped node.
            HandleSelectedOrDroppedItems(null, selectedPaths, uncollection);
        }

        /// <summary>
        /// Shared end point of dropping and browsing; the bound ItemsSource must be an
        /// AsyncObservableCollection&lt;Node?&gt;, or the cast throws inside the try and lands in
        /// the generic catch.
        /// </summary>
        private void HandleSelectedOrDroppedItems(Node? droppedNode, string?[]? selectedItems, bool uncollection)
        {
            try
            {
                LANRINIAEngineProvider.Instance.HandleDroppedNode((AsyncObservableCollection<Node?>)NodeItemsControl.ItemsSource, droppedNode, selectedItems, uncollection);
            }
            catch (IBusinessLogic.Exceptions.InvalidNodeException ivnEx)
            {
                // Every failure restores the empty-zone border if nothing was added; only invalid
                // nodes are reported to the user, through a dialog queued on the dispatcher.
                ResetDropzoneBorder();

                Application.Current?.Dispatcher.BeginInvoke(() =>
                {
                    // An S3 source gets its own title; the message text comes from
                    // UserMessageBuilder for either reason.
                    _ = AlertDialog.ShowDialog(this, (ivnEx.Reason == IBusinessLogic.Exceptions.InvalidReasonType.S3_AS_SOURCE) ? Localized.WarningInvalidS3SourceNodeTitle : Localized.WarningInvalidNodeTitle, UserMessageBuilder.HandleInvalidNodeException(ivnEx));
                });
            }
            catch (System.IO.IOException ioEx)
            {
                ResetDropzoneBorder();
                _logger.DebugFormat("HandleDroppedNode exception: {0}", ioEx.Message);
            }
            catch (Exception ex)
            {
                ResetDropzoneBorder();
                _logger.DebugFormat("HandleDroppedNode exception: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Only an empty list falls back to the dotted grey look; with items present the current
        /// look is kept.
        /// </summary>
        private void ResetDropzoneBorder()
        {
            //When this was called before drive list updated it would clear the center logo
            if (NodeItemsControl.ItemsSource.OfType<Object>().Count() == 0)
            {
                SetDropzoneVisibility(DropZoneVisibility.DottedGrey);
            }
        }

        /// <summary>
        /// Subscribes to the newly assigned collection; ItemsSource must implement
        /// INotifyCollectionChanged, or the cast throws.
        /// </summary>
        private void ItemsSourceChanged(object? sender, EventArgs e)
        {
            ((INotifyCollectionChanged)NodeItemsControl.ItemsSource).CollectionChanged += DropZone_CollectionChanged;
        }

        /// <summary>
        /// Passes the template straight through to NodeItemsControl, so hosts of this control set
        /// how each node is drawn.
        /// </summary>
        public DataTemplate ItemTemplate
        {
            get { return NodeItemsControl.ItemTemplate; }
            set { NodeItemsControl.ItemTemplate = value; }
        }

        /// <summary>
        /// Runs the count check on the application dispatcher after each change: an emptied list
        /// collapses and gets the dotted border back, while a non-empty one hides border and logo
        /// and shows the items.
        /// </summary>
        public void DropZone_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            Application.Current?.Dispatcher.BeginInvoke(() =>
            {
                if (NodeItemsControl.ItemsSource.OfType<Object>().Count() == 0)
                {
                    ResetDropZoneVisibility();
                }
                else
                {
                    SetDropzoneVisibility(DropZoneVisibility.Disabled);
                    NodeItemsControl.Visibility = Visibility.Visible;
                }
            }, System.Windows.Threading.DispatcherPriority.Normal);
        }

        /// <summary>
        /// Used when the list empties: hides the item list and restores the dotted border and plus
        /// logo.
        /// </summary>
        private void ResetDropZoneVisibility()
        {
            NodeItemsControl.Visibility = Visibility.Collapsed;
            SetDropzoneVisibility(DropZoneVisibility.DottedGrey);
        }

        /// <summary>
        /// Invoke runs the change synchronously on this control's dispatcher, so callers on any
        /// thread see it applied when the call returns.
        /// </summary>
        private void SetDropzoneVisibility(DropZoneVisibility visibility)
        {
            Action action = () =>
            {
                switch (visibility)
                {
                    case DropZoneVisibility.Disabled:
                        InnerStroke.Visibility = Visibility.Collapsed;
                        CenterLogo.SetCenterLogoVisibility(LogoVisibilty.Disabled);
                        break;
                    case DropZoneVisibility.DottedGrey:
                        InnerStroke.Visibility = Visibility.Visible;
                        InnerStroke.Stroke = UIDefines.DropZoneRectangleStroke;
                        // Dash array of 8 and 6 in units of stroke thickness; the hover handlers
                        // below swap it for the same {0} that BlueSurrounded uses and restore it
                        // on leave.
                        InnerStroke.StrokeDashArray = new DoubleCollection { 8, 6 };

                        //Could be done better if currently isDropAllowed, but seems acceptable
                        InnerStroke.MouseEnter += (s, e) =>
                        {
                            InnerStroke.StrokeDashArray = new DoubleCollection { 0 };
                        };

                        InnerStroke.MouseLeave += (s, e) =>
                        {
                            InnerStroke.StrokeDashArray = new DoubleCollection { 8, 6 };
                        };

                        CenterLogo.SetCenterLogoVisibility(LogoVisibilty.Plus);
                        break;
                    case DropZoneVisibility.BlueSurrounded:
                        InnerStroke.Visibility = Visibility.Visible;
                        InnerStroke.Stroke = UIDefines.TSFUISolidColorBrushBlue1;
                        InnerStroke.StrokeDashArray = new DoubleCollection { 0 };
                        CenterLogo.SetCenterLogoVisibility(LogoVisibilty.Arrow);
                        break;
                    default:
                        break;
                }
            };

            Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, action);
        }

        #region Overrides and Drag and Drop functions

        /// <summary>
        /// Decides once per entry whether this drag can drop here, caches the answer for
        /// OnDragOver, and shows an Explorer adorner for file drags.
        /// </summary>
        protected override void OnDragEnter(DragEventArgs e)
        {
            _dropAllowed = false;
            string? dropMessage = null;

            if (!e.Handled)
            {
                IBusinessLogic.Entities.Nodes.Node? instanceNode = null;
                string?[]? paths = null;
                try
                {
                    // A node drag carries the NodeEntity under its type name and a file drag
                    // carries FileDrop paths; either lookup may yield null.
                    instanceNode = (e.Data.GetData(nameof(NodeEntity)) as NodeEntity)?.DataContext as IBusinessLogic.Entities.Nodes.Node;
                    paths = (string?[]?)e.Data.GetData(DataFormats.FileDrop);

                    _draggingNode = instanceNode is not null;
                    _dropAllowed = LANRINIAEngineProvider.Instance.IsDropAllowed((AsyncObservableCollection<IBusinessLogic.Entities.Nodes.Node?>)NodeItemsControl.ItemsSource, instanceNode, paths);
                }
                catch (COMException ex)
                {
                    // A COM error with this text is shown as the path-too-long notice; other COM
                    // errors and any other exception leave the drop disallowed with no message.
                    if (ex.Message.StartsWith("The data area passed to a system call is too small", StringComparison.OrdinalIgnoreCase))
                    {
                        dropMessage = Localized.DropFromExplorerNotAllowedPathTooLong;
                    }
                }
                catch
                {
                    // ignored
                }

                // Node drags already have their adorner added in NodeEntity_MouseMove, so only
                // external drags create one here, and only if none is shown.
                if (_adorner == null && instanceNode == null)
                {
                    if (dropMessage != null)
                    {
                        AddAdorner(new ExplorerDragAdorner(this, dropMessage));
                    }
                    else if (paths != null)
                    {
                        AddAdorner(new ExplorerDragAdorner(this, paths));
                    }
                }

                if (_dropAllowed)
                {
                    // The blue highlight appears only on an empty zone; with items present the
                    // border stays hidden.
                    if (NodeItemsControl.ItemsSource.OfType<object>().Count() == 0)
                    {
                        SetDropzoneVisibility(DropZoneVisibility.BlueSurrounded);
                    }
                }

                e.Handled = true;
            }
        }

        protected override void OnDragLeave(DragEventArgs e)
        {
            if (!e.Handled)
            {
                //When leaving a none combined dropzone, need to reset the border/center logo

                if (NodeItemsControl.ItemsSource.OfType<Object>().Count() == 0)
                {
                    SetDropzoneVisibility(DropZoneVisibility.DottedGrey);
                }

                e.Handled = true;
            }

            // Only the Explorer adorner is removed here; a node drag's adorner stays across zones
            // until DoDragDrop returns in NodeEntity_MouseMove.
            if (_adorner is ExplorerDragAdorner)
            {
                RemoveAdorner();
            }

        }

        protected override void OnDragOver(DragEventArgs e)
        {
            // Keeps the adorner under the cursor on each drag move.
            if (_adorner != null)
            {
                Point point = e.GetPosition(this);
                _adorner.SetPosition(point);
            }

            // Move for a node dragged within the app, Copy for files, and None so the OS shows a
            // no-drop cursor.
            if (_dropAllowed)
            { 
                if (_draggingNode)
                {
                    e.Effects = DragDropEffects.Move; //Let the OS know we can drag
                }
                else
                {
                    e.Effects = DragDropEffects.Copy; //Let the OS know we can drag
                }
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
            e.Handled = true;
        }

        /// <summary>
        /// Applies the same Alt-key and AddSourceMode rule as BrowseLocation_click, then hands the
        /// node and paths on.
        /// </summary>
        protected override void OnDrop(DragEventArgs e)
        {
            AddSourceMode mode = SettingProvider.Instance.GetValue<AddSourceMode>("AddSourceMode");

            if (!e.Handled)
            {
                try
                {
                    bool uncollection = false;

                    if (mode == AddSourceMode.INDEPENDENT)
                    {
                        uncollection = (Keyboard.Modifiers & ModifierKeys.Alt) != ModifierKeys.Alt;
                    }
                    else if (mode == AddSourceMode.COLLECTION)
                    {
                        uncollection = (Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt;
                    }

                    var instanceNode = (e.Data.GetData(nameof(NodeEntity)) as NodeEntity)?.DataContext as IBusinessLogic.Entities.Nodes.Node;
                    string?[]? paths = (string?[]?)e.Data.GetData(DataFormats.FileDrop);

                    // The adorner is removed before handling, so it is gone while the engine
                    // works.
                    RemoveAdorner();
                    HandleSelectedOrDroppedItems(instanceNode, paths, uncollection);

                    Application.Current.MainWindow.Activate();
                }
                catch (Exception ex)
                {
                    // Failures here restore the border and drop the adorner, then rethrow to the
                    // caller.
                    ResetDropzoneBorder();
                    RemoveAdorner();
                    e.Handled = true;
                    _logger.DebugFormat("On Drop exception: {0}", ex.Message);

                    throw;
                }
            }
        }

        /// <summary>
        ///   Method to invoke when the Adorner needs to be created
        /// </summary>
        private void AddAdorner(DragAdorner adorner)
        {
            // A second adorner is ignored while one is shown; a new one is placed at the current
            // mouse position relative to this control.
            if (_adorner == null)
            {
                _adorner = adorner;

                AdornerLayer.GetAdornerLayer(this).Add(_adorner);

                Point point = Mouse.GetPosition(this);
                _adorner.SetPosition(point);
            }
        }

        /// <summary>
        ///   Method that will remove the Adorner
        /// </summary>
        private void RemoveAdorner()
        {
            if (_adorner != null)
            {
                AdornerLayer.GetAdornerLayer(this).Remove(_adorner);
                _adorner = null;
            }
        }

        #endregion Overrides and Drag and Drop functions

        #region Node Entity Events

        /// <summary>
        /// Starts a drag only for a NodeEntity that is not being edited, while the left button is
        /// held.
        /// </summary>
        public void NodeEntity_MouseMove(object sender, MouseEventArgs e)
        {
            //Invoked from the Maximized entity
            if (e.LeftButton == MouseButtonState.Pressed && sender is NodeEntity nodeEntity && nodeEntity.Editing == false)
            {
                nodeEntity.Dragging = true;

                var dragData = new DataObject();
                // The data is keyed by the NodeEntity type name, matching the lookups in
                // OnDragEnter and OnDrop.
                dragData.SetData(nameof(NodeEntity), sender);
                var dragSource = sender as UIElement;

                //initial start for mouse position
                Point currentPos = e.GetPosition(this);

                //calculated distance so that the drag doesn't start immediately on click, but after a threshold is passed
                var diff = _startPoint - currentPos;

                // Any movement since the last recorded point starts the drag: a move from (10,10)
                // to (10,11) gives diff (0,-1) and passes.
                if (Math.Abs(diff.X) > 0 || Math.Abs(diff.Y) > 0)
                {
                    //This should all be done on the UI Thread
                    AddAdorner(new UserControlAdorner(nodeEntity.CreateAndRenderAdorner(), e.GetPosition(nodeEntity)));
                    // DoDragDrop is posted to the dispatcher and blocks there until the drop ends;
                    // the cleanup after it removes the adorner and clears the entity's Dragging
                    // and IsActive flags, including after a COM failure shown as an alert.
                    Application.Current?.Dispatcher.BeginInvoke(() =>
                    {
                        try
                        {
                            var dragDropEffects = DragDrop.DoDragDrop(dragSource, dragData, DragDropEffects.Move);
                        }
                        catch (COMException)
                        {
                            AlertDialog.ShowDialog(this, Localized.DragAlertTitle, Localized.DragAlertDescription);
                        }

                        RemoveAdorner();
                        nodeEntity.Dragging = false;
                        nodeEntity.IsActive = false;
                    }, System.Windows.Threading.DispatcherPriority.Normal);
                }
                // Because _startPoint follows each move, the next check compares against this
                // position.
                _startPoint = currentPos;
            }
        }

        public void NodeEntity_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _startPoint = e.GetPosition(this);
        }

        /// <summary>
        /// Moves the drag adorner while the drag runs and marks the feedback handled.
        /// </summary>
        public void NodeEntity_GiveFeedback(object sender, GiveFeedbackEventArgs e)
        {
            if (_adorner != null)
            {
                // Using GetCursorPos from OS for dragging because the form enters drag mode before it receives the mouse position
                if (sender is NodeEntity nodeEntity && PresentationSource.FromVisual(nodeEntity) != null)
                {
                    // Converts the OS cursor position into the dragged entity's coordinates; the
                    // PresentationSource check keeps PointFromScreen from being called on a
                    // detached entity, where WPF throws.
                    var point = nodeEntity.PointFromScreen(FenleNex.Win.SharedDependencies.Utilities.UserInterface.MousePosition.GetMousePosition());
                    _adorner.SetPosition(point);
                }

                e.Handled = true;
            }
        }
        #endregion Node Entity Events

        /// <summary>
        /// Shows a multi-select folder picker synchronously on this control's dispatcher and
        /// returns the chosen paths, or null when the dialog is cancelled.
        /// </summary>
        protected string?[]? OpenDirectoryDialog()
        {
            string?[]? selectedPaths = null;
            var dialog = new CommonOpenFileDialog
            {
                IsFolderPicker = true,
                Multiselect = true,
                AllowNonFileSystemItems = false //No OneDrive or Smart Folders
            };

            Action action = () =>
            {
                if (dialog.ShowDialog() == CommonFileDialogResult.Ok)
                {
                    selectedPaths = dialog.FileNames.ToArray();
                }
            };

            Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, action);

            return selectedPaths;
        }
    }
}
