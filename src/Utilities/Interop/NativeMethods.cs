/*
 * P/Invoke declarations for querying Remote Desktop session information, finding a named pipe's
 * server process id, and getting or setting window style values.
 */
using System;
using System.Runtime.InteropServices;

namespace Box.Utilities.Interop
{
    public static class NativeMethods
    {
        [DllImport(ExternDll.Wtsapi32)]
        public static extern void WTSFreeMemory(IntPtr pointer);

        /// <summary>
        /// On success, ppBuffer points to memory allocated by the library, which must be released
        /// with WTSFreeMemory.
        /// </summary>
        [DllImport(ExternDll.Wtsapi32)]
        public static extern bool WTSQuerySessionInformation(
            IntPtr hServer,
            int sessionId,
            WTSInfoClass wtsInfoClass,
            out IntPtr ppBuffer,
            out uint pBytesReturned);

        /// <summary>
        /// SetLastError lets callers read the failure code with Marshal.GetLastWin32Error after a
        /// false return.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool GetNamedPipeServerProcessId(
        IntPtr Pipe,
        out uint ServerProcessId);

        [DllImport(ExternDll.User32)]
        public static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport(ExternDll.User32)]
        public static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);
    }
}
