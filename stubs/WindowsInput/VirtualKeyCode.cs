// Stand-in for WindowsInput.Native.VirtualKeyCode (the InputSimulator library's Windows virtual-key codes), written
// for CalvaRex. CalvaRex names no key: it casts the recorded System.Windows.Forms.Keys, whose values are the same
// virtual-key codes.
namespace WindowsInput.Native
{
    public enum VirtualKeyCode
    {
    }
}
