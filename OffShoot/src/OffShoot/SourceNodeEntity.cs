/*
 * Shows a source node in the UI: the bound Node's copy size or a "calculating" text, and a tooltip
 * built from its paths or its full label. It also shows a hand cursor over the label while the
 * node is not transferred and no review is visible.
 */
using IBusinessLogic.Entities.Nodes;
using IBusinessLogic.Entities.Storage;
using IBusinessLogic.Entities.WorkFlow;
using Localization;
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using FenleNex.Win.SharedDependencies.Utilities.Formatting;

namespace OffShoot;

public class SourceNodeEntity : NodeEntity
{
    /// <summary>
    /// A DataContext equal to DisconnectedSource means the container has been detached from its
    /// item, so the entity stops listening instead of reading the node.
    /// </summary>
    protected override void SetNodeContentInfo(bool isActive)
    {
        if (DataContext != BindingOperations.DisconnectedSource)
        {
            Node node = DataContext as Node;
            // A TotalBytesToCopy of -1 marks a size that is still being calculated.
            if (node.TotalBytesToCopy == -1)
            {
                NodeContentInfo = Localized.SizeCalculating;
            }
            else
            {
                NodeContentInfo = ByteFormatting.FormatAsExplorerFileSize(node.TotalBytesToCopy);
            }

            // Without paths, a tooltip appears only when the truncated display label differs from
            // the standard label. With one path, the volume name is shown before it, except on UNC
            // drives, where the path alone is shown. Several paths become one "- volume path" line
            // each.
            if (node.Paths is null && TruncateWithEllipsis(node.DisplayLabel) != node.StandardLabel)
            {
                ToolTip toolTip = new();
                toolTip.Content = node.StandardLabel;
                ToolTip = toolTip;
            }
            else if (node.Paths?.Length == 1)
            {
                ToolTip toolTip = new();
                toolTip.Content =
                    node.Storage is UNCDrive ?
                    node.Paths[0] :
                    $"{node.Storage.VolumeName} {node.Paths[0]}".Trim();
                ToolTip = toolTip;
            }
            else if (node.Paths?.Length > 1)
            {
                StringBuilder builder = new();
                foreach (string entry in node.Paths)
                {
                    builder.AppendLine($"- {node.Storage.VolumeName} {entry}".Trim());
                }
                ToolTip toolTip = new();
                toolTip.Content = builder.ToString().TrimEnd();
                ToolTip = toolTip;
            }
            else
            {
                ToolTip = null;
            }
        }
        else
        {
            UnsubscribePropertyChanged();
        }
    }

    public SourceNodeEntity()
    {
        AutoLabel.MouseEnter += AutoLabel_MouseEnter;
        AutoLabel.MouseLeave += AutoLabel_MouseLeave;
    }
    private void AutoLabel_MouseLeave(object sender, MouseEventArgs e)
    {
        AutoLabel.Cursor = Cursors.Arrow;
    }
    private void AutoLabel_MouseEnter(object sender, MouseEventArgs e)
    {
        // The hand cursor appears only for a bound node that is not transferred while no review is
        // visible; leaving the label always restores the arrow.
        if (DataContext != BindingOperations.DisconnectedSource && (!((Node)DataContext).Transferred && !WorkFlowProvider.Instance.ReviewVisible))
        {
            AutoLabel.Cursor = Cursors.Hand;
        }
    }
}
