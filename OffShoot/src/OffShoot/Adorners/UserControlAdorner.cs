using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;

namespace OffShoot.Adorners
{
    /// <summary>
    /// Drags a picture of an element (a node or an organize tag): the element is painted half transparent at the
    /// mouse, held at the point where it was picked up.
    /// </summary>
    public class UserControlAdorner : DragAdorner
    {
        public UserControlAdorner(UIElement element, Point pickedUpAt, double opacity = 0.7)
            : base(element)
        {
            var size = element.RenderSize;
            Child = new Rectangle
            {
                Width = size.Width,
                Height = size.Height,
                Fill = new VisualBrush(element) { Stretch = Stretch.None },
                Opacity = opacity
            };
            Offset = new Vector(-pickedUpAt.X, -pickedUpAt.Y);
        }
    }
}
