using System;
using Efk.Common.Wpf;

namespace ProgramPicker
{
    /// <summary>
    /// Events any window may raise or follow without a reference to the main window.
    /// </summary>
    public static class GlobalEvents
    {
        public static event EventHandlerT<ThumbView> ClosePicker;
        public static event EventHandler AlternativeEscKeyChanged;

        /// <summary>
        /// Asks the main window to close the picker; the tile pressed, if any, goes with it.
        /// </summary>
        public static void ClosePickerNow(ThumbView thumbView = null)
        {
            if (ClosePicker != null)
                ClosePicker(null, new EventArgs<ThumbView>(thumbView));
        }
    }
}
