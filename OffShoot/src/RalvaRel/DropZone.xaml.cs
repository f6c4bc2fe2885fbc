/*
 * A WPF user control that takes folders and hands them, together with its bound node collection,
 * to LANRINIAEngineProvider.Instance.HandleDroppedNode. The folders come as shell file paths, as
 * an internal "NodeEntity" drag payload, or from a multi-select folder dialog. Its outline and
 * centre logo switch between a dashed grey empty state, a solid blue "drop accepted" state and a
 * hidden outline once items exist. These states follow IsDropAllowed checks during drag-over and
 * the item count of ItemsSource, which is re-checked on every collection change. Items inside can
 * also be dragged out: mouse-down records a start point, mouse-move starts a Move drag with an
 * adorner, and GiveFeedback keeps the adorner under the cursor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using log4net;
using Microsoft.WindowsAPICodePack.Dialogs;
using UserMessageBuilder = RalvaRel.UiUtils.UserMessageBuilder;
using Utilities.UserInterface;
using Utilities.ExtendedClasses;
using System.Collections.Specialized;
using RalvaRel.Dialogs;
using Onboarding;
using BusinessLogic.Entities;
using IBusinessLogic.Entities.Nodes;
using BusinessLogic.Engine;
using IBusinessLogic.Exceptions;
using Microsoft.Xaml.Behaviors.Core;
using Microsoft.Xaml.Behaviors;
using Microsoft.Xaml.Behaviors.Media;
using System.Reflection;

namespace RalvaRel{
    public partial class DropZone : UserControl
    {
        private static readonly ILog m_Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Last mouse position in this control's coordinates, set on left-button down and after
        /// every mouse move; a drag starts only when the current position differs from it.
        /// </summary>
        private Point m_StartPoint;
        /// <summary>
        /// Visual shown under the cursor while an item is dragged; created in NodeEntity_MouseMove,
        /// moved in NodeEntity_GiveFeedback and removed once DoDragDrop returns.
        /// </summary>
        private UserControlAdorner m_Adorner;

        public DropZone()
        {
            InitializeComponent();
            // Bindings in the XAML resolve against this control itself, for example its
            // Description property.
            DataContext = this;
            SetDropzoneVisibility(DropZoneVisibility.DottedGrey);
            // ItemsControl has no changed event for ItemsSource, so a property descriptor is used
            // to learn when a new collection is assigned.
            var descriptor = System.ComponentModel.DependencyPropertyDescriptor.FromProperty(
           ItemsControl.ItemsSourceProperty, typeof(ItemsControl));
            descriptor?.AddValueChanged(NodeItemsControl, this.ItemsSourceChanged);
        }

        /// <summary>
        /// Shows the folder picker and passes the chosen paths with a null node; on cancel the
        /// dialog returns null, and that null is passed to the engine unchanged.
        /// </summary>
        public void BrowseLocation_click(object sender, MouseButtonEventArgs e)
        {
            string[] selectedPaths = OpenDirectoryDialog();

            LANRINIAEngineProvider.Instance.HandleDroppedNode((AsyncObservableCollection<Node>)NodeItemsControl.ItemsSource, null, selectedPaths, null);
        }
        /// <summary>
        /// Subscribes to the newly assigned collection so later adds and removes update the
        /// empty/non-empty appearance.
        /// </summary>
        private void ItemsSourceChanged(object sender, EventArgs e)
        {
            (NodeItemsControl.ItemsSource as INotifyCollectionChanged).CollectionChanged += DropZone_CollectionChanged;
        }
        /// <summary>
        /// Forwards to the inner ItemsControl so the template can be set from outside this control.
        /// </summary>
        public DataTemplate ItemTemplate
        {
            get { return this.NodeItemsControl.ItemTemplate; }
            set { this.NodeItemsControl.ItemTemplate = value; }
        }

        public void DropZone_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // The check is queued on the application dispatcher, so the count and the visual
            // changes run on the UI thread whichever thread raised the change; without an
            // Application nothing is done.
            Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (NodeItemsControl.ItemsSource.OfType<Object>().Count() == 0)
                {
                    ResetDropZoneVisibility();
                }
                else
                {
                    SetDropzoneVisibility(DropZoneVisibility.Disabled);
                    NodeItemsControl.Visibility = System.Windows.Visibility.Visible;
                }
            }));
            
        }

        public string Description { get; set; }

        /// <summary>
        /// Reverts to the dashed grey look only when the list is empty; with items the outline
        /// stays hidden.
        /// </summary>
        protected override void OnDragLeave(DragEventArgs e)
        {
            if(!e.Handled)
            {
                if (NodeItemsControl.ItemsSource.OfType<Object>().Count() == 0)
                {
                    SetDropzoneVisibility(DropZoneVisibility.DottedGrey);
                }
                e.Handled = true;
            }
        }

        protected override void OnPreviewDragOver(DragEventArgs e)
        {
            // Both payload formats are read; GetData yields null for an absent format, and any
            // exception while reading or checking leaves the drop refused.
            bool isDropAllowed = false;
            if (!e.Handled)
            {
                try
                {
                    NodeEntity eventObj = (NodeEntity)e.Data.GetData("NodeEntity");
                    Node newNode = eventObj?.DataContext as Node;
                    string[] paths = (string[])e.Data.GetData(DataFormats.FileDrop);
                    isDropAllowed = LANRINIAEngineProvider.Instance.IsDropAllowed((AsyncObservableCollection<Node>)NodeItemsControl.ItemsSource, newNode, paths);
                }
                catch { }
                if (!isDropAllowed)
                {
                    e.Effects = DragDropEffects.None;
                }
                if (isDropAllowed)
                {
                    if (NodeItemsControl.ItemsSource.OfType<Object>().Count() == 0)
                    {
                        SetDropzoneVisibility(DropZoneVisibility.BlueSurrounded);
                    }
                }
                // Handled is set only for a refused drop, so its None effect stands; an accepted
                // drag keeps flowing to the normal DragOver handling.
                e.Handled = !isDropAllowed;
            }
            
        }

        /// <summary>
        /// Each failure path restores the grey outline if the list is empty and marks the event
        /// handled. An InvalidNodeException shows an alert, an IOException is only logged, and any
        /// other exception is logged and rethrown.
        /// </summary>
        protected override void OnDrop(DragEventArgs e)
        {
            if (!e.Handled)
            {
                try
                {
                    NodeEntity eventObj = (NodeEntity)e.Data.GetData("NodeEntity");
                    Node newNode = eventObj?.DataContext as Node;

                    string[] paths = (string[])e.Data.GetData(DataFormats.FileDrop);
                    LANRINIAEngineProvider.Instance.HandleDroppedNode((AsyncObservableCollection<Node>)NodeItemsControl.ItemsSource, newNode, paths, null);
                }
                catch (InvalidNodeException ivnEx)
                {
                    if(NodeItemsControl.ItemsSource.OfType<Object>().Count() == 0)
                    {
                        SetDropzoneVisibility(DropZoneVisibility.DottedGrey);
                    }
                    e.Handled = true;
                    // The alert is queued on the dispatcher instead of being shown inside the drop
                    // handler; its title depends on whether the reason is S3SourceNodeInvalid.
                    Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                    {
                         AlertDialog.ShowDialog(this,
                                               (ivnEx.Reason == InvalidReasonType.S3SourceNodeInvalid) ? Localization.Hedge.WarningInvalidS3SourceNodeTitle : Localization.Hedge.WarningInvalidNodeTitle,
                                               UserMessageBuilder.HandleInvalidNodeException(ivnEx));
                    }));
                   
                }
                catch (System.IO.IOException ex)
                {
                    if (NodeItemsControl.ItemsSource.OfType<Object>().Count() == 0)
                    {
                        SetDropzoneVisibility(DropZoneVisibility.DottedGrey);
                    }
                    e.Handled = true;
                    m_Logger.DebugFormat("On Drop io exception: {0}", ex.Message);
                }
                catch (Exception ex)
                {
                    if (NodeItemsControl.ItemsSource.OfType<Object>().Count() == 0)
                    {
                        SetDropzoneVisibility(DropZoneVisibility.DottedGrey);
                    }
                    e.Handled = true;
                    m_Logger.DebugFormat("On Drop exception: {0}", ex.Message);
                    throw;
                }

            }

            
        }

        /// <summary>
        /// Empty state: the items list is collapsed and the dashed grey outline with the plus logo
        /// is shown.
        /// </summary>
        private void ResetDropZoneVisibility()
        {
            NodeItemsControl.Visibility = System.Windows.Visibility.Collapsed;
            SetDropzoneVisibility(DropZoneVisibility.DottedGrey);
        }

        /// <summary>
        /// Applies one of the three appearances through Dispatcher.Invoke, so callers on any thread
        /// wait until the outline and logo are updated.
        /// </summary>
        private void SetDropzoneVisibility(DropZoneVisibility visibility)
        {
            Action setVisibility = () =>
            {

                switch (visibility)
                {
                    case  DropZoneVisibility.Disabled:
                        InnerStroke.Visibility = System.Windows.Visibility.Collapsed;
                        CenterLogo.SetCenterLogoVisibility(LogoVisibilty.Disabled);
                        break;
                    case DropZoneVisibility.DottedGrey:
                        InnerStroke.Visibility = System.Windows.Visibility.Visible;
                        InnerStroke.Stroke = UIDefines.DropZoneRectangleStroke;
                        // Dash pattern in stroke-thickness units: 8 drawn, 6 gap.
                        InnerStroke.StrokeDashArray = new DoubleCollection() {8,6};
                        // While hovered the outline becomes solid ({0}); leaving restores the 8/6
                        // dash.
                        InnerStroke.MouseEnter += (s, e) =>
                        {
                            InnerStroke.StrokeDashArray = new DoubleCollection() { 0 };
                        };
                        InnerStroke.MouseLeave += (s, e) =>
                        {
                            InnerStroke.StrokeDashArray = new DoubleCollection() { 8, 6 };
                        };
                        CenterLogo.SetCenterLogoVisibility(LogoVisibilty.Plus);
                        break;
                    case DropZoneVisibility.BlueSurrounded:
                        InnerStroke.Visibility = System.Windows.Visibility.Visible;
                        InnerStroke.Stroke = UIDefines.TSFUISolidColorBrushBlue1;
                        InnerStroke.StrokeDashArray = new DoubleCollection() { 0 };
                        CenterLogo.SetCenterLogoVisibility(LogoVisibilty.Arrow);
                        break;
                    default:
                        break;
                    }
            };
            Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, setVisibility);
        }

        /// <summary>
        /// Starts dragging an item out when the left button is held, unless that item is being
        /// edited. The payload carries the NodeEntity itself under the "NodeEntity" format, which
        /// OnPreviewDragOver and OnDrop read back.
        /// </summary>
        public void NodeEntity_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {

                var nodeEntity = sender as NodeEntity;
                // don't allow dragging of entity if it is currently being edited
                if (nodeEntity.Editing) return;

                nodeEntity.Dragging = true;

                // Package the data.
                DataObject data = new DataObject();
                data.SetData("NodeEntity", nodeEntity);

                // Inititate the drag-and-drop operation.
                var parent = sender as UIElement;
                Point mousePos = e.GetPosition(this);

                Vector diff = m_StartPoint - mousePos;
                // Any nonzero movement counts: start (10,10) and current (10,11) give diff (0,-1),
                // so the drag begins.
                if (Math.Abs(diff.X) > 0 || Math.Abs(diff.Y) > 0)
                {
                    m_Adorner = new UserControlAdorner(nodeEntity, e.GetPosition(nodeEntity));
                    AdornerLayer.GetAdornerLayer(this).Add(m_Adorner);
                    // DoDragDrop runs from a queued dispatcher call and returns only when the drag
                    // ends, so the adorner removal and flag resets after it run once the drop is
                    // finished.
                    App.Current?.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            DragDrop.DoDragDrop(parent, data, DragDropEffects.Move);
                        }
                        catch (System.Runtime.InteropServices.COMException)
                        {
                            AlertDialog.ShowDialog(this, Localization.Hedge.DragAlertTitle, Localization.Hedge.DragAlertDescription);
                        }
                        AdornerLayer.GetAdornerLayer(this).Remove(m_Adorner);
                        nodeEntity.Dragging = false;
                        nodeEntity.IsActive = false;
                    }));
                }
                m_StartPoint = mousePos;
            }
        }

        public void NodeEntity_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Remember the location of the mouse down.
            m_StartPoint = e.GetPosition(this);
        }

        /// <summary>
        /// Acts only while an adorner exists: it moves the adorner to the mouse position in the
        /// item's own coordinates, if the item is still attached to a presentation source. It also
        /// forces the arrow cursor and marks the event handled so the default drag cursors are not
        /// shown.
        /// </summary>
        public void NodeEntity_GiveFeedback(object sender, GiveFeedbackEventArgs e)
        {
            if(m_Adorner != null)
            {
                var nodeEntity = sender as NodeEntity;
                if (PresentationSource.FromVisual(nodeEntity) != null)
                {
                    Point point = nodeEntity.PointFromScreen(MousePosition.GetMousePosition());
                    m_Adorner.UpdatePosition(point);
                }
                Mouse.SetCursor(Cursors.Arrow);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Returns the selected folder paths, or null when the dialog is not confirmed. The dialog
        /// is shown through Dispatcher.Invoke on this control's thread, and only file-system
        /// folders may be picked, several at once.
        /// </summary>
        protected string[] OpenDirectoryDialog()
        {
            string[] selectedPaths = null;
            CommonOpenFileDialog dialog = new CommonOpenFileDialog();
            dialog.IsFolderPicker = true;
            dialog.Multiselect = true;
            dialog.AllowNonFileSystemItems = false;

            Action openDialog = () =>
            {
                if (CommonFileDialogResult.Ok == dialog.ShowDialog())
                {
                    selectedPaths = dialog.FileNames.ToArray<string>();
                }
            };
            Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, openDialog);
            return selectedPaths;
        }

        private enum DropZoneVisibility
        { 
            Disabled,
            DottedGrey,
            BlueSurrounded
        }
    }
}
