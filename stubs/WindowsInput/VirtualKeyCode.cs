// Stand-in for the WindowsInput library (InputSimulator): the virtual-key codes the program
// presses, with their Windows values.
namespace WindowsInput.Native
{
    public enum VirtualKeyCode : ushort
    {
        VK_R = 0x52,
        VK_S = 0x53,
        LWIN = 0x5B,
    }
}
