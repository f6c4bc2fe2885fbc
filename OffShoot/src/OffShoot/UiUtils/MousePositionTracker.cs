/*
 * Exposes the pointer position over the element this Behavior is attached to as a bindable Point.
 * Attaching subscribes to the element's MouseMove, each move writes the new point into Position,
 * and detaching removes the handler.
 */
using System.Windows;
using System.Windows.Input;
using Microsoft.Xaml.Behaviors;

namespace OffShoot.UiUtils
{
    /// <summary>
    /// Keeps the mouse position over its element (relative to the element) while the mouse moves over it.
    /// </summary>
    public class MousePositionTracker : Behavior<FrameworkElement>
    {
        public static readonly DependencyProperty PositionProperty =
            DependencyProperty.Register(nameof(Position), typeof(Point), typeof(MousePositionTracker), new PropertyMetadata(default(Point)));

        public Point Position
        {
            get { return (Point)GetValue(PositionProperty); }
            set { SetValue(PositionProperty, value); }
        }

        protected override void OnAttached()
        {
            AssociatedObject.MouseMove += AssociatedObject_MouseMove;
        }

        protected override void OnDetaching()
        {
            AssociatedObject.MouseMove -= AssociatedObject_MouseMove;
        }

        private void AssociatedObject_MouseMove(object sender, MouseEventArgs e)
        {
            // The point is relative to AssociatedObject, so (0,0) is its top-left corner. Position
            // is set only here, so it keeps the last point seen until the next MouseMove.
            Position = e.GetPosition(AssociatedObject);
        }
    }
}
