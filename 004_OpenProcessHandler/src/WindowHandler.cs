/*
 * Removes entries such as Close, Maximize or Minimize from a WPF window's system menu. It gets the
 * window's HWND, fetches the system menu and deletes the item by its system-command ID.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace OpenProcessHandler
{
    internal class WindowHandler
    {
        public enum MenuCommand : uint
        {
            Close = 0xF060,
            Maximize = 0xF030,
            Minimize = 0xF020
        }

        private const int MF_BYCOMMAND = 0x0;

        [DllImport("user32", SetLastError = true)]
        private static extern uint RemoveMenu(IntPtr hMenu, uint nPosition, uint wFlags);

        [DllImport("user32", SetLastError = true)]
        private static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);

        /// <summary>
        /// GetSystemMenu with bRevert false returns the window's own menu for modification; when no
        /// menu handle comes back, the action is skipped.
        /// </summary>
        private static void WithSystemMenu(Window win, Action<IntPtr> action)
        {
            var hwnd = new WindowInteropHelper(win);
            var hMenu = GetSystemMenu(hwnd.Handle, false);

            if (hMenu != IntPtr.Zero)
                action(hMenu);
        }

        public static void RemoveMenuItem(Window win, MenuCommand command)
        {
            WithSystemMenu(win, hMenu =>
            {
                // MF_BYCOMMAND makes RemoveMenu treat the value as a command ID such as 0xF060 for
                // Close, not as a position; the result is ignored.
                RemoveMenu(hMenu, (uint)command, MF_BYCOMMAND);
            });
        }
    }
}
