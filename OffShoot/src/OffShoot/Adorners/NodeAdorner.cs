using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using IBusinessLogic.Entities.Nodes;

namespace OffShoot.Adorners
{
    /// <summary>
    /// The picture of a node that is dragged: its image with the label the node shows (standard, auto or custom)
    /// and its content line. NodeEntity renders it and hands it to a UserControlAdorner.
    /// </summary>
    public class NodeAdorner : UserControl
    {
        public NodeAdorner(Image image, LabelType labelType, string standardLabel, string autoLabel, string customLabel, string contentInfo)
        {
            var label = labelType switch
            {
                LabelType.CUSTOM => customLabel,
                LabelType.AUTO => autoLabel,
                _ => standardLabel
            };

            var panel = new StackPanel { Background = Brushes.Transparent };
            panel.Children.Add(new Image { Source = image?.Source, Width = image?.ActualWidth > 0 ? image.ActualWidth : double.NaN, Height = image?.ActualHeight > 0 ? image.ActualHeight : double.NaN });
            panel.Children.Add(new TextBlock { Text = label, HorizontalAlignment = HorizontalAlignment.Center });
            panel.Children.Add(new TextBlock { Text = contentInfo, HorizontalAlignment = HorizontalAlignment.Center });
            Content = panel;
        }
    }
}
