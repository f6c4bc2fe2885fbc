/*
 * Shows a destination node: a short content line, a tooltip and a storage image, all derived from
 * the Node in DataContext. When DataContext changes, handlers move from the old node to the new
 * one: property changes, disposal, and changes to its own and its parent's cascading-node
 * collections. Each of those changes then refreshes the cascading icons, the group position and
 * the content text. A DisconnectedSource DataContext, which WPF assigns to containers it detaches,
 * makes the content refresh unsubscribe and stop and makes the image null.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using IBusinessLogic.Entities.Nodes;
using IBusinessLogic.Entities.Storage;
using FenleNex.Win.SharedDependencies.Utilities.Formatting;

namespace OffShoot
{
    public class DestinationNodeEntity : NodeEntity
    {
        protected override void SetNodeContentInfo(bool isActive)
        {
            if (DataContext == BindingOperations.DisconnectedSource)
            {
                UnsubscribePropertyChanged();
                return;
            }

            var Node = DataContext as Node;

            // Storage-based text is used when the entity is active or the node has no paths;
            // otherwise only the first path's file name is shown. For example, an inactive node
            // with the path C:\a\b.txt shows "b.txt".
            if (isActive || (Node.Paths == null || Node.Paths.Length == 0))
            {
                var storage = Node.Storage as Bucket;
                if (storage != null)
                {
                    // For a Bucket with no paths, the text falls back to its OptionalPath.
                    if (Node.Paths == null ||
                        Node.Paths.Length == 0)
                    {
                        NodeContentInfo = storage.OptionalPath;
                    }
                    else
                    {
                        NodeContentInfo = System.IO.Path.GetFileName(Node.Paths[0]);
                    }
                }
                else if (Node.Storage.StorageType == StorageType.NETWORK)
                {
                    if (Node.Paths == null ||
                        Node.Paths.Length == 0)
                    {
                        // Network storage has no free-space figure to show, so with no paths the text
                        // is left empty.
                        NodeContentInfo = string.Empty;
                    }
                    else
                    {
                        NodeContentInfo = System.IO.Path.GetFileName(Node.Paths[0]);
                    }
                }
                else
                {
                    // Any other storage shows its available bytes formatted with
                    // FormatAsExplorerFileSize, followed by the NodeEntityInFree localized text.
                    NodeContentInfo = $"{Node.Storage.BytesAvailable.FormatAsExplorerFileSize()} {Localization.Localized.NodeEntityInFree}";
                }
            }
            else
            {
                NodeContentInfo = System.IO.Path.GetFileName(Node.Paths[0]);
            }
           
            // Only a node whose Paths is null gets this tooltip, and only when
            // TruncateWithEllipsis of its display label differs from StandardLabel; the tooltip
            // then shows StandardLabel.
            if (Node.Paths == null && TruncateWithEllipsis(Node.DisplayLabel) != Node.StandardLabel)
            {
                var standardLabelToolTip = new ToolTip();
                standardLabelToolTip.Content = Node.StandardLabel;
                ToolTip = standardLabelToolTip;
                return;
            }

            // A node with exactly one path shows that path in the tooltip. UNC drives show the
            // path alone, and other storage puts the volume name in front, with Trim dropping the
            // extra space when that name is empty. Zero paths or several paths clear the tooltip.
            if (Node.Paths?.Length == 1)
            {
                var contentInfoToolTip = new ToolTip();
                contentInfoToolTip.Content = Node.Storage is UNCDrive ? 
                    Node.Paths[0] : 
                    $"{Node.Storage.VolumeName} {Node.Paths[0]}".Trim();
                ToolTip = contentInfoToolTip;
                return;
            }
            ToolTip = null;
        }

        protected override BitmapImage DetermineDiskImage()
        {
            if (DataContext == BindingOperations.DisconnectedSource)
                return null;

            // Once the disconnected case is ruled out, DataContext is taken to be a Node.
            return UIDefines.GetNodeImageForRoot((DataContext as Node).Storage);
        }

        public DestinationNodeEntity()
        {
            // Destination labels keep the plain arrow cursor.
            StandardLabel.Cursor = Cursors.Arrow;
        }

        protected override void NodeEntity_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var node = DataContext as Node;

            // Handlers come off the old node first, so a reused entity stops reacting to a node it
            // no longer shows.
            var oldNode = e.OldValue as Node;
            if (oldNode != null)
            {
                oldNode.PropertyChanged -= Node_PropertyChanged;
                oldNode.Disposed -= Node_Disposed;
                oldNode.CascadingNodes.CollectionChanged -= Node_CascadeCollectionChanged;
                if (oldNode.ParentCascadingNode != null)
                {
                    oldNode.ParentCascadingNode.CascadingNodes.CollectionChanged -= Node_CascadeCollectionChanged;
                }
            }

            NodeEntityMenu.DataContext = node;
            NodeEntityMenu.MouseMove += NodeEntityMenu_MouseMove;

            NodeEntityMenuRightClick.SetAsContextMenu();
            NodeEntityMenuRightClick.DataContext = node;
            NodeEntityMenuRightClick.MouseMove += NodeEntityMenu_MouseMove;

            // Both menus are rebound before this check, so a null node also resets their
            // DataContext to null.
            if (node == null)
                return;

            node.PropertyChanged += Node_PropertyChanged;
            // Stored so that SetNodeContentInfo can detach this node's handler once the
            // DataContext becomes DisconnectedSource.
            UnsubscribePropertyChanged = () => node.PropertyChanged -= Node_PropertyChanged;
            node.Disposed += Node_Disposed;

            node.CascadingNodes.CollectionChanged += Node_CascadeCollectionChanged;
            if (node.ParentCascadingNode != null)
            {
                node.ParentCascadingNode.CascadingNodes.CollectionChanged += Node_CascadeCollectionChanged;
            }
            // After the handlers are attached, the display is refreshed once for the new node,
            // with the content info last.
            SetCascadingIcons();
            SetCascadingGroupPosition();
            SetNodeContentInfo(IsActive);
        }

        private void Node_CascadeCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            SetCascadingGroupPosition();
            SetCascadingIcons();
        }

        /// <summary>
        /// Does the same refresh as the collection handler, group position first and icons second.
        /// </summary>
        private void Node_CascadePropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            SetCascadingGroupPosition();
            SetCascadingIcons();
        }

        /// <summary>
        /// These empty overrides replace the base handling, so a mouse-down on either label does
        /// nothing on a destination entity.
        /// </summary>
        protected override void AutoLabel_MouseDown(object sender, MouseButtonEventArgs e)
        {
        }

        protected override void StandardLabel_MouseDown(object sender, MouseButtonEventArgs e)
        {
        }
    }
}
