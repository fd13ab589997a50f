// Stands in for Flex.UiWpfFramework's WindowPlacement: a window's bounds and state saved to and restored from a string.
using System;
using System.Globalization;
using System.Windows;

namespace Flex.UiWpfFramework.Utils
{
    public static class WindowPlacement
    {
        /// <summary>"left,top,width,height,state" of the window's normal (restored) bounds.</summary>
        public static string GetPlacement(Window window)
        {
            Rect r = window.WindowState == WindowState.Normal || window.RestoreBounds.IsEmpty
                ? new Rect(window.Left, window.Top, window.ActualWidth > 0 ? window.ActualWidth : window.Width, window.ActualHeight > 0 ? window.ActualHeight : window.Height)
                : window.RestoreBounds;
            return string.Join(",", r.Left.ToString(CultureInfo.InvariantCulture), r.Top.ToString(CultureInfo.InvariantCulture),
                r.Width.ToString(CultureInfo.InvariantCulture), r.Height.ToString(CultureInfo.InvariantCulture), window.WindowState);
        }

        /// <summary>Applies a string from GetPlacement; an empty or unreadable one leaves the window as it is.</summary>
        public static void SetPlacement(Window window, string placement)
        {
            string[] parts = placement?.Split(',');
            if (parts == null || parts.Length != 5) return;

            double[] v = new double[4];
            for (int i = 0; i < 4; i++)
                if (!double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out v[i]) || double.IsNaN(v[i])) return;
            if (!Enum.TryParse(parts[4], out WindowState state)) return;

            window.WindowStartupLocation = WindowStartupLocation.Manual;
            window.Left = v[0];
            window.Top = v[1];
            if (v[2] > 0) window.Width = v[2];
            if (v[3] > 0) window.Height = v[3];
            window.WindowState = state == WindowState.Minimized ? WindowState.Normal : state;
        }
    }
}
