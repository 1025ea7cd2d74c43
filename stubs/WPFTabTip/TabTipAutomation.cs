// Stand-in for the WPFTabTip library: when a bound control type gets keyboard focus, the Windows
// touch keyboard (TabTip.exe under Common Files\microsoft shared\ink) is started, when present.
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Input;

namespace WPFTabTip
{
    public static class TabTipAutomation
    {
        public static void BindTo<T>() where T : UIElement
        {
            EventManager.RegisterClassHandler(typeof(T), UIElement.GotKeyboardFocusEvent,
                new KeyboardFocusChangedEventHandler(OnGotKeyboardFocus));
        }

        private static void OnGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // TabTip.exe lies in the 64-bit Common Files folder; a 32-bit process finds that
            // folder in CommonProgramW6432.
            string commonFiles = Environment.GetEnvironmentVariable("CommonProgramW6432");
            if (String.IsNullOrEmpty(commonFiles))
                commonFiles = Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles);
            string tabTip = Path.Combine(commonFiles, @"microsoft shared\ink\TabTip.exe");
            if (!File.Exists(tabTip))
                return;
            try
            {
                // Only started, not watched: the handle is let go at once.
                using (Process.Start(tabTip))
                {
                }
            }
            catch (Win32Exception)
            {
                // Windows refused to start it (e.g. the elevation prompt was declined): no keyboard.
            }
        }
    }
}
