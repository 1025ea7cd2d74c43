using System;
using System.Windows;
using System.Windows.Input;

namespace Efk.Common.Wpf
{
    public static class FocusExtension
    {
        // An unhandled key bubbles up to the window, whose key handler may call Send again.
        private static bool sending;

        /// <summary>
        /// Raises a press of the key (key down, then key up, each tunnelling and then bubbling) on
        /// the element that has keyboard focus.
        /// </summary>
        public static void Send(Key key)
        {
            if (sending)
                return;

            IInputElement target = Keyboard.FocusedElement;
            if (target == null)
                return;

            PresentationSource source = null;
            DependencyObject element = target as DependencyObject;
            if (element != null)
                source = PresentationSource.FromDependencyObject(element);
            if (source == null)
                source = Keyboard.PrimaryDevice.ActiveSource;
            if (source == null)
                return;

            sending = true;
            try
            {
                Raise(target, source, key, Keyboard.PreviewKeyDownEvent, Keyboard.KeyDownEvent);
                Raise(target, source, key, Keyboard.PreviewKeyUpEvent, Keyboard.KeyUpEvent);
            }
            finally
            {
                sending = false;
            }
        }

        private static void Raise(IInputElement target, PresentationSource source, Key key, RoutedEvent previewEvent, RoutedEvent bubbleEvent)
        {
            KeyEventArgs preview = new KeyEventArgs(Keyboard.PrimaryDevice, source, Environment.TickCount, key);
            preview.RoutedEvent = previewEvent;
            target.RaiseEvent(preview);
            if (preview.Handled)
                return;

            KeyEventArgs bubble = new KeyEventArgs(Keyboard.PrimaryDevice, source, Environment.TickCount, key);
            bubble.RoutedEvent = bubbleEvent;
            target.RaiseEvent(bubble);
        }
    }
}
