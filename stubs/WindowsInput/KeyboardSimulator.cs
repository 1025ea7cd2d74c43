// Stand-in for the WindowsInput library (InputSimulator): presses and releases keys through the
// InputSimulator it is given.
using WindowsInput.Native;

namespace WindowsInput
{
    public class KeyboardSimulator
    {
        private readonly InputSimulator inputSimulator;

        public KeyboardSimulator(InputSimulator inputSimulator)
        {
            this.inputSimulator = inputSimulator;
        }

        public void KeyDown(VirtualKeyCode keyCode)
        {
            inputSimulator.SendKey(keyCode, false);
        }

        public void KeyUp(VirtualKeyCode keyCode)
        {
            inputSimulator.SendKey(keyCode, true);
        }
    }
}
