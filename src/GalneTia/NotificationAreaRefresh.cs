/*
 * Removes notification-area icons whose owning window no longer exists, for both the taskbar tray
 * and the overflow flyout. Each area is found by walking a fixed chain of window classes down to
 * its toolbar. ProcessTrayIcons then reads every toolbar button out of the memory of the process
 * that owns that toolbar, using a scratch buffer allocated inside that process. A button's data
 * points to a record holding the icon's owner window and id, and when that window's class name
 * can't be read the icon is deleted through Shell_NotifyIcon.
 */
using System;
using System.Runtime.InteropServices;
using NLog;

namespace GalneTia
{
    /// <summary>
    /// Provides methods for cleaning up the notification area (system tray).
    /// </summary>
    public static class NotificationAreaRefresh
    {
        /// <summary>
        /// Passed to Shell_NotifyIcon; for a delete only cbSize, hWnd, uID and uCallbackMessage are
        /// filled in, and the rest keep their default values.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct NotifyIconData
        {
            public int cbSize;
            public IntPtr hWnd;
            public uint uID;
            public uint uFlags;
            public uint uCallbackMessage;
            public IntPtr hIcon;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string szTip;
            public uint dwState;
            public uint dwStateMask;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string szInfo;
            public uint uTimeoutOrVersion;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string szInfoTitle;
            public uint dwInfoFlags;
            public Guid guidItem;
        }

        /// <summary>
        /// Filled in by TB_GETBUTTON in the toolbar's process and copied back; with Pack = 1 it is
        /// 4+4+1+1+2+4+4 = 20 bytes, which is also the size of the remote scratch buffer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct TTBButton
        {
            public int iBitmap;
            public int idCommand;
            public byte fsState;
            public byte fsStyle;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
            public byte[] bReserved;
            public int dwData;
            public int iString;
        }

        /// <summary>
        /// Per-icon record read from the address held in a button's dwData; only hWnd, uID and
        /// uCallBackMessage are used, to name the icon for deletion.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct TrayInfo
        {
            public IntPtr hWnd;
            public uint uID;
            public uint uCallBackMessage;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
            public int[] Reserved1;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
            public int[] Reserved2;
            public IntPtr hIcon;
        }

        // P/Invoke declarations
        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr FindWindowEx(IntPtr hwndParent, IntPtr hwndChildAfter, string lpszClass, string lpszWindow);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern int GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(int dwDesiredAccess, bool bInheritHandle, uint dwProcessId);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool ReadProcessMemory(IntPtr hProcess, IntPtr lpBaseAddress, out TTBButton lpBuffer, int dwSize, out int lpNumberOfBytesRead);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool ReadProcessMemory(IntPtr hProcess, IntPtr lpBaseAddress, out TrayInfo lpBuffer, int dwSize, out int lpNumberOfBytesRead);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr VirtualAllocEx(IntPtr hProcess, IntPtr lpAddress, int dwSize, uint flAllocationType, uint flProtect);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool VirtualFreeEx(IntPtr hProcess, IntPtr lpAddress, int dwSize, uint dwFreeType);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern int GetClassName(IntPtr hWnd, char[] lpClassName, int nMaxCount);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

        [DllImport("shell32.dll", SetLastError = true)]
        private static extern bool Shell_NotifyIcon(uint dwMessage, ref NotifyIconData lpData);

        // Constants
        private const uint TB_BUTTONCOUNT = 0x418;
        private const uint TB_GETBUTTON = 0x417;
        private const uint NIM_DELETE = 0x00000002;
        private const int PROCESS_VM_OPERATION = 0x0008;
        private const int PROCESS_VM_READ = 0x0010;
        private const int PROCESS_VM_WRITE = 0x0020;
        private const uint MEM_COMMIT = 0x00001000;
        private const uint MEM_RESERVE = 0x00002000;
        private const uint PAGE_READWRITE = 0x04;
        private const uint MEM_RELEASE = 0x00008000;

        private static Logger _logger = LogManager.GetLogger(typeof(NotificationAreaRefresh).FullName);

        /// <summary>
        /// Removes icons of processes which are no longer running from the notification area.
        /// </summary>
        public static void RefreshTrayArea()
        {
            _logger.Debug("Refreshing Tray Area ...");
            // The taskbar toolbar is cleaned first, then the overflow toolbar; each step does
            // nothing when its window isn't found.
            RemoveStaleTrayIcons();
            RemoveStaleOverflowIcons();
        }

        private static void RemoveStaleTrayIcons()
        {
            IntPtr trayHandle = FindTrayWindow();
            if (trayHandle != IntPtr.Zero)
            {
                ProcessTrayIcons(trayHandle);
            }
        }

        private static void RemoveStaleOverflowIcons()
        {
            IntPtr trayHandle = FindOverflowWindow();
            if (trayHandle != IntPtr.Zero)
            {
                ProcessTrayIcons(trayHandle);
            }
        }

        /// <summary>
        /// Walks from the top-level taskbar window through its notify-area and pager children down
        /// to the toolbar whose buttons are the visible tray icons; each FindWindowEx searches the
        /// children of the handle found one step before.
        /// </summary>
        private static IntPtr FindTrayWindow()
        {
            IntPtr trayHandle = FindWindow("Shell_TrayWnd", null);
            trayHandle = FindWindowEx(trayHandle, IntPtr.Zero, "TrayNotifyWnd", null);
            trayHandle = FindWindowEx(trayHandle, IntPtr.Zero, "SysPager", null);
            return FindWindowEx(trayHandle, IntPtr.Zero, "ToolbarWindow32", null);
        }

        /// <summary>
        /// The overflow flyout is its own top-level window, so only one step leads from it to its
        /// toolbar.
        /// </summary>
        private static IntPtr FindOverflowWindow()
        {
            IntPtr trayHandle = FindWindow("NotifyIconOverflowWindow", null);
            return FindWindowEx(trayHandle, IntPtr.Zero, "ToolbarWindow32", null);
        }

        private static void ProcessTrayIcons(IntPtr trayHandle)
        {
            uint processId;
            // The toolbar belongs to another process, so that process's id is needed to open it
            // with rights to allocate, read and write its memory.
            GetWindowThreadProcessId(trayHandle, out processId);
            IntPtr processHandle = OpenProcess(PROCESS_VM_OPERATION | PROCESS_VM_READ | PROCESS_VM_WRITE, false, processId);
            // TB_GETBUTTON writes its result through a pointer that must be valid in the toolbar's
            // process, so a 20-byte read-write buffer is allocated there and copied back after
            // each call.
            IntPtr remoteBuffer = VirtualAllocEx(processHandle, IntPtr.Zero, Marshal.SizeOf(typeof(TTBButton)), MEM_RESERVE | MEM_COMMIT, PAGE_READWRITE);
            int buttonCount = (int)SendMessage(trayHandle, TB_BUTTONCOUNT, IntPtr.Zero, IntPtr.Zero);

            if (remoteBuffer != IntPtr.Zero)
            {
                try
                {
                    // Counting down keeps indexes valid: deleting an icon removes its button,
                    // which shifts only the buttons after it, and those have already been visited.
                    for (int i = buttonCount - 1; i >= 0; i--)
                    {
                        SendMessage(trayHandle, TB_GETBUTTON, (IntPtr)i, remoteBuffer);
                        TTBButton buttonData;
                        int bytesRead;
                        // Copies the button the toolbar just wrote into the remote buffer back
                        // into this process.
                        ReadProcessMemory(processHandle, remoteBuffer, out buttonData, Marshal.SizeOf(typeof(TTBButton)), out bytesRead);

                        // dwData is an address inside the toolbar's process; a zero means the
                        // button has no icon record and is skipped.
                        if (buttonData.dwData != 0)
                        {
                            TrayInfo trayInfo;
                            ReadProcessMemory(processHandle, (IntPtr)buttonData.dwData, out trayInfo, Marshal.SizeOf(typeof(TrayInfo)), out bytesRead);
                            char[] className = new char[256];
                            // GetClassName returns 0 when it fails, as it does for a window handle
                            // that no longer exists, so a length below 1 marks an icon left behind
                            // by a closed process.
                            int classNameLength = GetClassName(trayInfo.hWnd, className, className.Length);
                            if (classNameLength < 1)
                            {
                                // The owner window and uID together identify the icon to the
                                // shell, and cbSize tells it which struct layout is passed.
                                NotifyIconData notifyData = new NotifyIconData
                                {
                                    cbSize = Marshal.SizeOf(typeof(NotifyIconData)),
                                    hWnd = trayInfo.hWnd,
                                    uID = trayInfo.uID,
                                    uCallbackMessage = trayInfo.uCallBackMessage
                                };
                                Shell_NotifyIcon(NIM_DELETE, ref notifyData);
                            }
                        }
                    }
                }
                finally
                {
                    // Runs even if the loop throws; with MEM_RELEASE the size is 0 and the whole
                    // allocation is freed, and then the process handle is closed.
                    VirtualFreeEx(processHandle, remoteBuffer, 0, MEM_RELEASE);
                    CloseHandle(processHandle);
                }
            }
        }
    }
}
