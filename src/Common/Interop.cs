using System;
using System.Runtime.InteropServices;

namespace Efk.Common.Wpf
{
    /// <summary>
    /// The user32 and kernel32 calls the program makes to inspect and activate other windows.
    /// </summary>
    public static class Interop
    {
        public const uint LSFW_UNLOCK = 2;

        public enum ShowWindowCommands
        {
            ShowMinimized = 2,
            Maximize = 3,
            Restore = 9
        }

        public enum SPI : uint
        {
            SPI_GETFOREGROUNDLOCKTIMEOUT = 0x2000,
            SPI_SETFOREGROUNDLOCKTIMEOUT = 0x2001
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct POINT
        {
            public int X;
            public int Y;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct WINDOWPLACEMENT
        {
            public int Length;
            public int Flags;
            public ShowWindowCommands ShowCmd;
            public POINT MinPosition;
            public POINT MaxPosition;
            public RECT NormalPosition;
        }

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool IsWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

        /// <summary>
        /// Fills in Length itself, since callers pass a freshly made structure.
        /// </summary>
        public static bool GetWindowPlacement(IntPtr hWnd, ref WINDOWPLACEMENT lpwndpl)
        {
            lpwndpl.Length = Marshal.SizeOf(typeof(WINDOWPLACEMENT));
            return NativeGetWindowPlacement(hWnd, ref lpwndpl);
        }

        [DllImport("user32.dll", EntryPoint = "GetWindowPlacement", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool NativeGetWindowPlacement(IntPtr hWnd, ref WINDOWPLACEMENT lpwndpl);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        [DllImport("kernel32.dll")]
        public static extern uint GetCurrentThreadId();

        [DllImport("user32.dll")]
        public static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, [MarshalAs(UnmanagedType.Bool)] bool fAttach);

        /// <summary>
        /// A GET action writes its result into pvParam. For SPI_SETFOREGROUNDLOCKTIMEOUT Windows
        /// takes the new timeout as the pointer value itself, so pvParam is passed by value there.
        /// </summary>
        public static bool SystemParametersInfo(SPI uiAction, uint uiParam, ref uint pvParam, uint fWinIni)
        {
            if (uiAction == SPI.SPI_SETFOREGROUNDLOCKTIMEOUT)
                return NativeSystemParametersInfo(uiAction, uiParam, new IntPtr(pvParam), fWinIni);

            return NativeSystemParametersInfo(uiAction, uiParam, ref pvParam, fWinIni);
        }

        [DllImport("user32.dll", EntryPoint = "SystemParametersInfo", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool NativeSystemParametersInfo(SPI uiAction, uint uiParam, ref uint pvParam, uint fWinIni);

        [DllImport("user32.dll", EntryPoint = "SystemParametersInfo", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool NativeSystemParametersInfo(SPI uiAction, uint uiParam, IntPtr pvParam, uint fWinIni);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool LockSetForegroundWindow(uint uLockCode);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool AllowSetForegroundWindow(int dwProcessId);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool SetForegroundWindow(IntPtr hWnd);
    }
}
