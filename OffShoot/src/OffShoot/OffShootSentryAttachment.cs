/*
 * Writes the buffered log4net memory-appender events to a timestamped file for a Sentry
 * attachment, and implements a disk pane with node drag and drop. The attachment constructor
 * formats each buffered event with the appender's layout and points FileName at the result. Any
 * failure is swallowed. In the pane, a left press records a start point. Moving with the button
 * down then starts a deferred drag carrying the NodeEntity. The drag-enter, drag-over, drag-leave
 * and give-feedback overrides share the _adorner and _dropAllowed fields, which position a
 * floating adorner and set the allowed effect.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Layout;
using log4net.Repository;
using log4net.Repository.Hierarchy;
using Hierarchy = log4net.Repository.Hierarchy.Hierarchy;
using FenleNex.Win.SharedDependencies.Utilities.SentryHelper;
using System.Windows.Markup;
using OffShootSettings;
using System.Reflection;

namespace OffShoot
{
    public class OffShootSentryAttachment : SentryAttachment
    {
        public OffShootSentryAttachment()
        {
            try
            {
                // The appender is matched by exact name in the default repository. If there is no
                // match, or the match is not a MemoryAppender, the cast gives null and no file is
                // written.
                var memoryAppender = LogManager.GetRepository().GetAppenders().Where(appender => appender.Name.Equals("MemoryAppender")).FirstOrDefault() as MemoryAppender;
                if (memoryAppender != null)
                {
                    // The name carries a fourteen-digit local timestamp down to the second, so two
                    // attachments made in the same second share one file name.
                    this.FileName = Path.Combine(SettingProvider.OffShootApplicationDataFolder, string.Format("OffShoot_Sentry_{0:yyyyMMddHHmmss}.log", DateTime.Now));
                    if (File.Exists(this.FileName))
                    {
                        File.Delete(this.FileName);
                    }
                    // GetEvents reads the events buffered so far without clearing the buffer.
                    LoggingEvent[] loggingEvents = memoryAppender.GetEvents();
                    using (FileStream stream = new FileStream(FileName, FileMode.Create))
                    {
                        // Disposing the writer flushes its buffered text before the stream is
                        // closed.
                        using (TextWriter writer = new StreamWriter(stream))
                        {
                            foreach (var loggingEvent in loggingEvents)
                            {
                                // Each event is rendered with the appender's own layout. If
                                // formatting throws, the empty catch keeps FileName set on a file
                                // that may be partial.
                                memoryAppender.Layout.Format(writer, loggingEvent);
                            }
                        }
                    }
                }
            }
            catch
            { }
        }
    }

    /// <summary>
    /// Interaction logic for PaneDiskView.xaml
    /// </summary>
    public partial class PaneDiskView : UserControl, IViewPanel
    {
        private static readonly log4net.ILog _logger = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public PaneDiskView()
        {
            this.InitializeComponent();
        }

        public event EventHandler SwitchPaneClicked;

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            SwitchPaneClicked?.Invoke(this, EventArgs.Empty);
        }

        #region Drag and Drop

        /// <summary>
        /// Pointer position relative to this pane at the last left press or mouse move, used to
        /// detect movement.
        /// </summary>
        Point _startPoint;
        /// <summary>
        /// The one adorner currently shown. AddAdorner ignores new ones until RemoveAdorner clears
        /// this field.
        /// </summary>
        Adorners.DragAdorner _adorner;
        /// <summary>
        /// Result of the drop check made when the drag enters, read on every drag-over.
        /// </summary>
        bool _dropAllowed;

        protected override void OnDragEnter(DragEventArgs e)
        {
            // Resetting first means any failed check leaves drops refused.
            this._dropAllowed = false;
            string errorMessage = null;
            if (!e.Handled)
            {
                IBusinessLogic.Entities.Nodes.Node dragNode = null;
                string[] drpItems = null;
                try
                {
                    // For a format missing from the payload GetData returns null. An Explorer file
                    // drop therefore leaves dragNode null, while an internal node drag leaves
                    // drpItems null.
                    NodeEntity dragSource = (NodeEntity)e.Data.GetData("NodeEntity");
                    dragNode = dragSource?.DataContext as IBusinessLogic.Entities.Nodes.Node;
                    var data = e.Data.GetData(DataFormats.FileDrop);
                    drpItems = (string[])data;
                    // The engine decides from the pane's current nodes, the dragged node and the
                    // dropped paths. Any other exception, such as a failed cast of ItemsSource,
                    // lands in the bare catch and keeps the drop refused.
                    this._dropAllowed = BusinessLogic.Engine.LANRINIAEngineProvider.Instance.IsDropAllowed((FenleNex.Win.SharedDependencies.Utilities.ExtendedClasses.AsyncObservableCollection<IBusinessLogic.Entities.Nodes.Node>)this.NodeItemsControl.ItemsSource, dragNode, drpItems);
                }
                catch (System.Runtime.InteropServices.COMException exception)
                {
                    // A too-long Explorer path shows up as a COMException from GetData and is
                    // recognised only by its message text.
                    if (exception.Message.StartsWith("The data area passed to a system call is too small", StringComparison.OrdinalIgnoreCase))
                    {
                        errorMessage = Localization.Localized.DropFromExplorerNotAllowedPathTooLong;
                    }
                }
                catch
                { }

                // Only Explorer drags get an adorner here: the error text if the path was too
                // long, otherwise the dropped paths. Node drags already have a UserControlAdorner
                // from NodeEntity_MouseMove.
                if(this._adorner == null && dragNode == null)
                {
                    if (errorMessage != null)
                    {
                        this.AddAdorner(new Adorners.ExplorerDragAdorner(this, errorMessage));
                    }
                    else if (drpItems != null)
                    {
                        this.AddAdorner(new Adorners.ExplorerDragAdorner(this, drpItems));
                    }
                }
                // Marking the event handled keeps later handlers from processing this drag-enter.
                e.Handled = true;
            }
        }

        protected override void OnDragLeave(DragEventArgs e)
        {
            // Only Explorer adorners are removed on leave. A node-drag adorner stays while the
            // pointer is outside the pane and is removed after DoDragDrop returns.
            if(this._adorner is Adorners.ExplorerDragAdorner)
            {
                this.RemoveAdorner();
            }
        }

        protected override void OnDragOver(DragEventArgs e)
        {
            if (this._adorner != null)
            {
                // Keeps the adorner under the pointer as the drag moves across the pane.
                Point p = e.GetPosition(this);
                this._adorner.SetPosition(p);
            }

            // The effect reuses the decision made on entry; it is not recomputed per move.
            if (this._dropAllowed)
            {
                e.Effects = DragDropEffects.Move;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
            e.Handled = true;
        }

        private void AddAdorner(Adorners.DragAdorner adorner)
        {
            // While an adorner is shown, a new one is ignored and the first one stays.
            if (this._adorner == null)
            {
                this._adorner = adorner;
                AdornerLayer layer = AdornerLayer.GetAdornerLayer(this);
                layer.Add(this._adorner);
                // Placing it at the current pointer makes it appear under the cursor straight
                // away.
                Point p = Mouse.GetPosition(this);
                this._adorner.SetPosition(p);
            }
        }

        private void RemoveAdorner()
        {
            if(this._adorner != null)
            {
                AdornerLayer layer = AdornerLayer.GetAdornerLayer(this);
                layer.Remove(this._adorner);
                this._adorner = null;
            }
        }

        /// <summary>
        /// Method to handle mouse move on the converted media item
        /// If the mouse moves far enough while the left button is down, a drag operation is started to transfer the current item to the container
        /// </summary>
        /// <param name="sender">Originator object</param>
        /// <param name="e">Info about the RoutedEvent that raised this method</param>
        private void NodeEntity_MouseMove(object sender, MouseEventArgs e)
        {
            // No drag starts while an override cursor is set or while the node is being edited.
            if (Mouse.OverrideCursor == null && e.LeftButton == MouseButtonState.Pressed)
            {
                NodeEntity dragSource = sender as NodeEntity;
                if (dragSource.Editing == false)
                {
                    dragSource.Dragging = true;
                    DataObject dragData = new DataObject();
                    dragData.SetData("NodeEntity", dragSource);

                    UIElement dragscope = sender as UIElement;

                    Point p = e.GetPosition(this);
                    // The diff is taken against the last recorded point, so any nonzero change
                    // starts a drag. For example, a start of (10,10) and a pointer at (10,11) give
                    // a diff of (0,-1).
                    Vector diff = this._startPoint - p;
                    
                    if (Math.Abs(diff.X) > 0 || Math.Abs(diff.Y) > 0)
                    {
                        this.AddAdorner(new Adorners.UserControlAdorner(dragSource, e.GetPosition(dragSource)));

                        // DoDragDrop is queued through the dispatcher so it runs after this
                        // handler returns. It blocks until the drop ends, and then the cleanup
                        // lines below run.
                        System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                try
                                {
                                    DragDrop.DoDragDrop(dragscope, dragData, DragDropEffects.Move);
                                }
                                catch(System.Runtime.InteropServices.COMException)
                                {
                                    // A COMException during the drag is reported to the user in an
                                    // alert instead of being rethrown.
                                    OffShoot.Dialogs.AlertDialog.ShowDialog(this, Localization.Localized.DragAlertTitle, Localization.Localized.DragAlertDescription);
                                }

                                // Cleanup runs whether the drag ended normally or through the
                                // alert, so the adorner and flags are always reset.
                                this.RemoveAdorner();
                                dragSource.Dragging = false;
                                dragSource.IsActive = false;
                            }), System.Windows.Threading.DispatcherPriority.Normal);
                    }
                    // Updated on every move, including moves that start a drag, so the next
                    // comparison uses this position.
                    this._startPoint = p;
                }
            }
        }

        private void NodeEntity_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Sets the reference point that the first move is compared against.
            this._startPoint = e.GetPosition(this);
        }

        private void NodeEntity_GiveFeedback(object sender, GiveFeedbackEventArgs e)
        {
            if (this._adorner != null)
            {
                NodeEntity nodeEntity = sender as NodeEntity;
                // PointFromScreen needs the element to be connected to a presentation source. When
                // it is not, the position update is skipped but the cursor is still set.
                if (PresentationSource.FromVisual(nodeEntity) != null)
                {
                    Point p = nodeEntity.PointFromScreen(FenleNex.Win.SharedDependencies.Utilities.UserInterface.MousePosition.GetMousePosition());
                    this._adorner.SetPosition(p);
                }
                // Setting the arrow and handling the event replaces the default drag cursors while
                // an adorner is shown.
                Mouse.SetCursor(Cursors.Arrow);
                e.Handled = true;
            }
        }

        #endregion
    }
}
