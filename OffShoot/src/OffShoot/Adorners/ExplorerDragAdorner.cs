using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace OffShoot.Adorners
{
    /// <summary>
    /// Shown beside the mouse while files or folders are dragged in from Explorer: the dropped paths, or the reason
    /// they can not be dropped.
    /// </summary>
    public class ExplorerDragAdorner : DragAdorner
    {
        private const int SHOWN_PATHS = 5;

        public ExplorerDragAdorner(UIElement adornedElement, string message)
            : base(adornedElement)
        {
            Child = CreateLabel(message);
            Offset = new Vector(16, 16);
        }

        public ExplorerDragAdorner(UIElement adornedElement, string[] paths)
            : this(adornedElement, string.Join(Environment.NewLine, paths.Take(SHOWN_PATHS).Concat(paths.Length > SHOWN_PATHS ? new[] { "..." } : Array.Empty<string>())))
        {
        }

        private static UIElement CreateLabel(string text)
        {
            return new Border
            {
                Background = Brushes.White,
                BorderBrush = Brushes.Gray,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(4),
                Opacity = 0.9,
                Child = new TextBlock { Text = text }
            };
        }
    }
}
