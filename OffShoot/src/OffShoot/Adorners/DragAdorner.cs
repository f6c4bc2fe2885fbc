using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace OffShoot.Adorners
{
    /// <summary>
    /// Base of the drag adorners: draws one child on the adorner layer of the adorned element and follows the mouse
    /// through SetPosition (a point relative to the adorned element). It takes no mouse input, so the drop target
    /// under it still gets the drag events.
    /// </summary>
    public abstract class DragAdorner : Adorner
    {
        private UIElement _child;
        private Point _position;

        protected DragAdorner(UIElement adornedElement)
            : base(adornedElement)
        {
            IsHitTestVisible = false;
        }

        /// <summary>
        /// Where the child's top left corner sits relative to the mouse.
        /// </summary>
        protected Vector Offset { get; set; }

        protected UIElement Child
        {
            get => _child;
            set
            {
                if (_child != null)
                    RemoveVisualChild(_child);
                _child = value;
                if (_child != null)
                    AddVisualChild(_child);
            }
        }

        public void SetPosition(Point position)
        {
            _position = position;
            (Parent as AdornerLayer)?.Update(AdornedElement);
        }

        protected override int VisualChildrenCount => _child == null ? 0 : 1;

        protected override Visual GetVisualChild(int index) => _child;

        protected override Size MeasureOverride(Size constraint)
        {
            _child?.Measure(constraint);
            return _child?.DesiredSize ?? new Size();
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            _child?.Arrange(new Rect(_child.DesiredSize));
            return finalSize;
        }

        public override GeneralTransform GetDesiredTransform(GeneralTransform transform)
        {
            var result = new GeneralTransformGroup();
            result.Children.Add(base.GetDesiredTransform(transform));
            result.Children.Add(new TranslateTransform(_position.X + Offset.X, _position.Y + Offset.Y));
            return result;
        }
    }
}
