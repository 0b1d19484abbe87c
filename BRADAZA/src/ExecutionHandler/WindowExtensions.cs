/*
 * Extension for WPF windows that edits the native window style through user32 to take the minimize
 * box off the title bar.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace BRADAZA.ExecutionHandler
{
    static class WindowExtensions
    {
        // from winuser.h
        private const int GWL_STYLE = -16,
                          WS_MAXIMIZEBOX = 0x10000,
                          WS_MINIMIZEBOX = 0x20000;

        [DllImport("user32.dll")]
        extern private static int GetWindowLong(IntPtr hwnd, int index);

        [DllImport("user32.dll")]
        extern private static int SetWindowLong(IntPtr hwnd, int index, int value);

        internal static void HideMinimizeAndMaximizeButtons(this Window window)
        {
            // The handle is zero until the window's native source exists, so call this after the
            // window has been created.
            IntPtr hwnd = new WindowInteropHelper(window).Handle;
            var value = GetWindowLong(hwnd, GWL_STYLE);

            // Only the minimize bit is cleared; every other style bit, including the maximize box,
            // keeps its current value.
            SetWindowLong(hwnd, GWL_STYLE, value & ~WS_MINIMIZEBOX);
        }
    }
}
