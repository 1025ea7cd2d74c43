using System;
using System.Windows.Input;
using System.Windows.Threading;

namespace Brabevel.Keyboard
{
    /// <summary>
    /// Raises HandlesKeyDown/HandlesKeyUp inside the hook, where Handled swallows the key, then
    /// posts KeyDown/KeyUp with the same arguments to the dispatcher of the thread that created
    /// the listener. Every key comes through, swallowed or not, auto-repeat key-downs included.
    /// </summary>
    public class KeyboardHookListener
    {
        private const int WM_KEYDOWN = 0x0100;
        private const int WM_KEYUP = 0x0101;
        private const int WM_SYSKEYDOWN = 0x0104;
        private const int WM_SYSKEYUP = 0x0105;

        private readonly GlobalHooker hooker;
        private readonly Dispatcher dispatcher;

        public KeyboardHookListener(GlobalHooker hooker)
        {
            this.hooker = hooker;
            this.dispatcher = Dispatcher.CurrentDispatcher;
        }

        public event EventHandler<KeyEventArgsExt> HandlesKeyDown;
        public event EventHandler<KeyEventArgsExt> HandlesKeyUp;
        public event EventHandler<KeyEventArgsExt> KeyDown;
        public event EventHandler<KeyEventArgsExt> KeyUp;

        /// <summary>
        /// Installs the hook when set to true and removes it when set to false.
        /// </summary>
        public bool Enabled
        {
            get { return this.hooker.IsHooked; }
            set
            {
                if (value) this.hooker.Hook(this.OnKey);
                else this.hooker.Unhook();
            }
        }

        private bool OnKey(int message, int vkCode)
        {
            bool isDown = message == WM_KEYDOWN || message == WM_SYSKEYDOWN;
            bool isUp = message == WM_KEYUP || message == WM_SYSKEYUP;
            if (!isDown && !isUp) return false;

            KeyEventArgsExt e = new KeyEventArgsExt(KeyInterop.KeyFromVirtualKey(vkCode));

            EventHandler<KeyEventArgsExt> handles = isDown ? this.HandlesKeyDown : this.HandlesKeyUp;
            if (handles != null) handles(this, e);

            EventHandler<KeyEventArgsExt> posted = isDown ? this.KeyDown : this.KeyUp;
            if (posted != null)
            {
                this.dispatcher.BeginInvoke(new Action(() => posted(this, e)));
            }

            return e.Handled;
        }
    }
}
