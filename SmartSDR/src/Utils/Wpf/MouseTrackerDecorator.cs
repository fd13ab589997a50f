/*
 * Keeps MousePosition up to date with the pointer's position over this decorator and its child. It
 * uses the tunnelling preview event, so the decorator sees each move before the child can handle
 * it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SmartSDR.Utils.Wpf
{
    /// <summary>
    /// Wraps a child and keeps the mouse position over it in MousePosition.
    /// </summary>
    public class MouseTrackerDecorator : Decorator
    {
        public static readonly DependencyProperty MousePositionProperty =
            DependencyProperty.Register("MousePosition", typeof(Point), typeof(MouseTrackerDecorator));

        public Point MousePosition
        {
            get { return (Point)GetValue(MousePositionProperty); }
            set { SetValue(MousePositionProperty, value); }
        }

        protected override void OnPreviewMouseMove(MouseEventArgs e)
        {
            base.OnPreviewMouseMove(e);
            // The position is relative to this decorator's top-left corner, not to the window.
            MousePosition = e.GetPosition(this);
        }
    }
}
