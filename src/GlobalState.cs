using System;
using System.Diagnostics;
using Efk.Common.Wpf;

namespace ProgramPicker
{
    /// <summary>
    /// The last window of another program that was active: the one the picker and Quick Snap act
    /// on.
    /// </summary>
    public static class GlobalState
    {
        private static readonly int ownProcessId = Process.GetCurrentProcess().Id;
        private static IntPtr lastValidHWND = IntPtr.Zero;

        /// <summary>
        /// Raised (with a null sender) when LastValidHWND changes.
        /// </summary>
        public static event EventHandler Changed;

        public static IntPtr LastValidHWND
        {
            get { return lastValidHWND; }
            set
            {
                if (lastValidHWND != value)
                {
                    lastValidHWND = value;
                    if (Changed != null)
                        Changed(null, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// The foreground window when it belongs to another process, else LastValidHWND
        /// (IntPtr.Zero when there has been none).
        /// </summary>
        public static IntPtr getActiveHWND()
        {
            IntPtr foreground = Interop.GetForegroundWindow();
            if (foreground != IntPtr.Zero)
            {
                uint processId;
                IconHelper.GetWindowThreadProcessId(foreground, out processId);
                if (processId != 0 && processId != ownProcessId)
                    return foreground;
            }

            return LastValidHWND;
        }
    }
}
