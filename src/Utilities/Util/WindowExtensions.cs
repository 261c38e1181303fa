using System;
using System.Windows;
using System.Windows.Interop;
using Box.Utilities.Interop;

namespace Box.Utilities.Util
{
    public static class WindowExtensions
    {
        private const int GWL_EXSTYLE = -20;
        private const int WS_EX_TOOLWINDOW = 0x00000080;

        /// <summary>
        /// Makes the window a tool window, which the task switcher does not list.
        /// </summary>
        public static void HideFromTaskSwitcher(this Window window)
        {
            IntPtr handle = new WindowInteropHelper(window).EnsureHandle();
            int exStyle = NativeMethods.GetWindowLong(handle, GWL_EXSTYLE);
            NativeMethods.SetWindowLong(handle, GWL_EXSTYLE, exStyle | WS_EX_TOOLWINDOW);
        }
    }
}
