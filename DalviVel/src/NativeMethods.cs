/*
 * Win32 imports that App uses to restore and focus an already running instance's window.
 */
using System;
using System.Runtime.InteropServices;

namespace DalviVel
{
    internal static class NativeMethods
    {
        /// <summary>
        /// ShowWindow command value for restoring a minimised window.
        /// </summary>
        internal const int SW_RESTORE = 9;

        [DllImport("user32.dll")]
        internal static extern bool ShowWindowAsync(IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll")]
        internal static extern bool SetForegroundWindow(IntPtr hWnd);
    }
}
