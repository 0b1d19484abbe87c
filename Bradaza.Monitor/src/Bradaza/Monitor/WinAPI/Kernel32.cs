/*
 * Open a handle with OpenProcess and QueryLimitedInformation, pass it to
 * QueryFullProcessImageName, then free it with CloseHandle. A failed OpenProcess returns
 * IntPtr.Zero, and SetLastError keeps the error for Marshal.GetLastWin32Error.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace BRADAZA.Monitor.WinAPI
{
    /// <summary>
    /// P/Invoke to kernel32 for reading the image path of a process by its id.
    /// </summary>
    static class Kernel32
    {
        [Flags]
        public enum ProcessAccessFlags : uint
        {
            QueryLimitedInformation = 0x00001000
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr OpenProcess(ProcessAccessFlags processAccess, bool bInheritHandle, uint processId);

        /// <summary>
        /// lpdwSize goes in as the buffer capacity in characters and comes back as the path length;
        /// dwFlags 0 asks for a Win32-format path.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "QueryFullProcessImageNameW")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool QueryFullProcessImageName(IntPtr hProcess, int dwFlags, StringBuilder lpExeName, ref int lpdwSize);

        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool CloseHandle(IntPtr hObject);
    }
}
