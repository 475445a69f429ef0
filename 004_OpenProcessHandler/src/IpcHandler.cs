/*
 * Wraps user32 calls for talking to other processes' windows. It collects a process's top-level
 * thread windows, sends a text string to a window with WM_COPYDATA, posts WM_CLOSE and reads a
 * window caption. GetMessageFromCopyData is the receiving side and turns the lParam of an incoming
 * WM_COPYDATA back into a string. The string goes out through CopyData as an ANSI string.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace OpenProcessHandler
{
    internal class IpcHandler
    {
        public struct Rectangle
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        public struct GuiThreadInfo
        {
            public uint cbSize;
            public uint flags;
            public IntPtr hwndActive;
            public IntPtr hwndFocus;
            public IntPtr hwndCapture;
            public IntPtr hwndMenuOwner;
            public IntPtr hwndMoveSize;
            public IntPtr hwndCaret;
            public Rectangle rcCaret;
        }

        private delegate bool EnumThreadDelegate(IntPtr hWnd, IntPtr lParam);

        [DllImport("user32.dll")]
        static extern bool EnumThreadWindows(int dwThreadId, EnumThreadDelegate lpfn, IntPtr lParam);

        [DllImport("user32.dll", SetLastError = true)]
        static extern bool GetGUIThreadInfo(uint idThread, ref GuiThreadInfo lpgui);

        public const uint WM_GETTEXT = 0x000D;
        public const int WM_COPYDATA = 0x004A;
        /// <summary>
        /// Sequential layout mirrors COPYDATASTRUCT; lpData is marshalled as an ANSI string, which
        /// is why cbData is computed from the ANSI byte count.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct CopyData
        {
            public IntPtr dwData;
            public int cbData;
            [MarshalAs(UnmanagedType.LPStr)]
            public string lpData;
        }

        [DllImport("user32.dll", CharSet = CharSet.Auto, ExactSpelling = false)]
        private static extern bool SendMessage(
            IntPtr hWnd,
            uint wMsg,
            IntPtr wParam,
            ref CopyData lParam);

        /// <summary>
        /// Process.GetProcessById throws when no process has this ID; the callback returns true so
        /// that every window of every thread is collected.
        /// </summary>
        public IEnumerable<IntPtr> EnumerateProcessWindowHandles(int processId)
        {
            var handles = new List<IntPtr>();

            foreach (ProcessThread thread in Process.GetProcessById(processId).Threads)
                EnumThreadWindows(thread.Id,
                    (hWnd, lParam) => { handles.Add(hWnd); return true; }, IntPtr.Zero);

            return handles;
        }

        /// <summary>
        /// Sends the text to another instance. The string goes as ANSI, where a character may take
        /// several bytes, with one byte more for the terminating null, so cbData is its ANSI byte
        /// count + 1. dwData 3 is the tag this code sets on its messages.
        /// </summary>
        public bool SendMessageToHandle(string message, IntPtr handle)
        {
            CopyData copyData;
            copyData.dwData = new IntPtr(3);
            copyData.cbData = Encoding.Default.GetByteCount(message) + 1;
            copyData.lpData = message;
            return SendMessage(handle, WM_COPYDATA, IntPtr.Zero, ref copyData);
        }

        [DllImport("user32.dll", CharSet = CharSet.Auto, ExactSpelling = false)]
        private static extern int PostMessage(IntPtr hwnd, int wMsg, int wParam, int lParam);

        public const int WM_CLOSE = 0x10;
        /// <summary>
        /// PostMessage queues WM_CLOSE and returns without waiting; the target window handles the
        /// request whenever it processes its queue.
        /// </summary>
        public void SendWMClose(IntPtr hwnd)
        {
            PostMessage(hwnd, WM_CLOSE, 0, 0);
        }

        [DllImport("user32.dll", EntryPoint = "GetWindowText", CharSet = CharSet.Auto, ExactSpelling = false)]
        private static extern IntPtr GetWindowCaption(IntPtr hwnd,
                                                        StringBuilder lpString,
                                                        int maxCount);

        /// <summary>
        /// Captions longer than 255 characters are cut off, because the 256-character buffer also
        /// holds the terminating null; the API's return value is ignored.
        /// </summary>
        public string GetWindowCaption(IntPtr  hwnd)
        {
            StringBuilder sb = new StringBuilder(256);
            GetWindowCaption(hwnd, sb, 256);
            return sb.ToString();
        }

        public string GetMessageFromCopyData(IntPtr copyData)
        {
            // The pointer is the lParam of a received WM_COPYDATA; PtrToStructure copies the ANSI
            // text into a managed string, which must happen while that message is being handled.
            CopyData cp = (CopyData)Marshal.PtrToStructure(copyData, typeof(CopyData));
            return cp.lpData;
        }
    }
}
