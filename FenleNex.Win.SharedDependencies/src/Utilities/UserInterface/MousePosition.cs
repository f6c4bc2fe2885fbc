using System.Runtime.InteropServices;
using System.Windows;

namespace FenleNex.Win.SharedDependencies.Utilities.UserInterface
{
    public static class MousePosition
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct POINT
        {
            public int X;
            public int Y;
        }

        [DllImport("user32.dll")]
        private static extern bool GetCursorPos(out POINT point);

        /// <summary>
        /// The cursor position in screen coordinates, read from the OS: during a drag WPF sends no mouse events.
        /// </summary>
        public static Point GetMousePosition()
        {
            GetCursorPos(out var point);
            return new Point(point.X, point.Y);
        }
    }
}
