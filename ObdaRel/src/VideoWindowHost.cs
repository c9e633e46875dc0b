/*
 * Hosts a native child window of the "static" class inside the WPF element tree and exposes its
 * handle through WindowHandle. WPF calls BuildWindowCore with the parent handle when the element
 * is hosted, and calls DestroyWindowCore when it is torn down.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace ObdaRel
{
    public class VideoWindowHost : HwndHost
    {
        private IntPtr hwndHost;

        /// <summary>
        /// Window style bits passed to CreateWindowEx. Child and visible make it an immediately
        /// shown child of the WPF host window.
        /// </summary>
        private const int WS_CHILD = 0x40000000;
        private const int WS_VISIBLE = 0x10000000;
        private const int WS_CLIPSIBLINGS = 0x04000000;
        private const int WS_CLIPCHILDREN = 0x02000000;

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr CreateWindowEx(
            int dwExStyle,
            string lpszClassName,
            string lpszWindowName,
            int style,
            int x, int y, int width, int height,
            IntPtr hwndParent,
            IntPtr hMenu,
            IntPtr hInst,
            IntPtr pvParam);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool DestroyWindow(IntPtr hwnd);

        protected override HandleRef BuildWindowCore(HandleRef hwndParent)
        {
            // The clipping styles keep this window from painting over sibling and child windows.
            // The initial size comes from the element's Width and Height at build time.
            hwndHost = CreateWindowEx(
                0,
                "static",
                "",
                WS_CHILD | WS_VISIBLE | WS_CLIPSIBLINGS | WS_CLIPCHILDREN,
                0, 0,
                (int)Width, (int)Height,
                hwndParent.Handle,
                IntPtr.Zero,
                IntPtr.Zero,
                IntPtr.Zero);

            return new HandleRef(this, hwndHost);
        }

        protected override void DestroyWindowCore(HandleRef hwnd)
        {
            DestroyWindow(hwnd.Handle);
        }

        /// <summary>
        /// IntPtr.Zero until WPF has called BuildWindowCore.
        /// </summary>
        public IntPtr WindowHandle => hwndHost;
    }
}
