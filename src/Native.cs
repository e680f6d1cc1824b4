/*
 * Declares the user32 calls that place the pointer and synthesize mouse and key input, along with
 * the flag values they take. SetDpiAware opts the process into DPI awareness, so pointer positions
 * and screen sizes are in physical pixels.
 */
using System;
using System.Runtime.InteropServices;

namespace RemoteOne
{
    internal static class Native
    {
        public const uint MOUSEEVENTF_LEFTDOWN = 0x0002;
        public const uint MOUSEEVENTF_RIGHTDOWN = 0x0008;
        public const uint MOUSEEVENTF_MIDDLEDOWN = 0x0020;
        /// <summary>
        /// With this flag, mouse_event reads the wheel amount from its data argument, not dx or dy.
        /// </summary>
        public const uint MOUSEEVENTF_WHEEL = 0x0800;
        public const uint KEYEVENTF_KEYUP = 0x0002;

        [DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();

        [DllImport("user32.dll")]
        public static extern bool SetCursorPos(int x, int y);

        [DllImport("user32.dll")]
        public static extern void mouse_event(uint flags, int dx, int dy, int data, UIntPtr extra);

        [DllImport("user32.dll")]
        public static extern void keybd_event(byte vk, byte scan, uint flags, UIntPtr extra);

        public static void SetDpiAware() { SetProcessDPIAware(); }
    }
}
