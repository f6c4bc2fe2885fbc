/*
 * Fades each newly added tile in from fully transparent over half a second and places it straight
 * at its assigned slot.
 */
using PixelLab.Wpf;
using System;
using System.Windows;
using System.Windows.Media.Animation;

namespace OffShoot.Controls
{
    public class CustomAnimatingTilePanel : AnimatingTilePanel
    {
        DoubleAnimation _itemOpacityAnimation;
        protected override Point ProcessNewChild(System.Windows.UIElement child, Rect providedBounds)
        {
            if (_itemOpacityAnimation == null)
            {
                _itemOpacityAnimation = new DoubleAnimation
                {
                    From = 0,
                    Duration = new Duration(TimeSpan.FromSeconds(.5))
                };
                // With no To value, each child animates from 0 to its own base opacity; the
                // animation is frozen so this single lazily built instance can be shared by every
                // child.
                _itemOpacityAnimation.Freeze();
            }

            child.BeginAnimation(UIElement.OpacityProperty, _itemOpacityAnimation);
            return providedBounds.Location;
        }
    }
}
