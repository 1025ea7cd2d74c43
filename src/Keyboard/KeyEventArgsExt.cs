using System;
using System.Windows.Input;

namespace Brabevel.Keyboard
{
    /// <summary>
    /// One key press or release. Setting Handled in a HandlesKeyDown/HandlesKeyUp handler
    /// swallows the key, so no other program receives it.
    /// </summary>
    public class KeyEventArgsExt : EventArgs
    {
        public KeyEventArgsExt(Key key)
        {
            this.Key = key;
        }

        public Key Key { get; private set; }

        public bool Handled { get; set; }
    }
}
