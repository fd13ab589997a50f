// Stands in for Flex.Util's window helpers: find another instance's window and bring it to the front.
using System;
using System.Runtime.InteropServices;

namespace Flex.Util
{
    public static class WindowHelper
    {
        /// <summary>Top-level window with this exact title (and class, when one is given), or zero.</summary>
        public static IntPtr SearchForWindow(string className, string title) =>
            Win32.FindWindow(string.IsNullOrEmpty(className) ? null : className, title);
    }

    public static class Win32
    {
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        internal static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool SetForegroundWindow(IntPtr hWnd);
    }
}
