// Stand-in for WindowsInput (the InputSimulator library: synthesised mouse and keyboard input), written for CalvaRex:
// only the members CalvaRex calls. No input is sent here: every call does nothing and returns its simulator, so
// calls chain as in the library's fluent API.
using System.Collections.Generic;
using WindowsInput.Native;

namespace WindowsInput
{
    /// <summary>Entry point: one keyboard and one mouse simulator.</summary>
    public class InputSimulator
    {
        private readonly IKeyboardSimulator keyboard = new KeyboardSimulator();
        private readonly IMouseSimulator mouse = new MouseSimulator();

        public IKeyboardSimulator Keyboard
        {
            get { return keyboard; }
        }

        public IMouseSimulator Mouse
        {
            get { return mouse; }
        }
    }

    public interface IKeyboardSimulator
    {
        IKeyboardSimulator KeyPress(VirtualKeyCode keyCode);
        IKeyboardSimulator ModifiedKeyStroke(IEnumerable<VirtualKeyCode> modifierKeyCodes, VirtualKeyCode keyCode);
    }

    public interface IMouseSimulator
    {
        /// <summary>Moves to absolute coordinates, 0 to 65535 across the primary screen.</summary>
        IMouseSimulator MoveMouseTo(double absoluteX, double absoluteY);
        IMouseSimulator LeftButtonDown();
        IMouseSimulator LeftButtonUp();
        IMouseSimulator LeftButtonClick();
        IMouseSimulator LeftButtonDoubleClick();
        IMouseSimulator RightButtonClick();
        IMouseSimulator VerticalScroll(int scrollAmountInClicks);
    }

    internal class KeyboardSimulator : IKeyboardSimulator
    {
        public IKeyboardSimulator KeyPress(VirtualKeyCode keyCode)
        {
            return this;
        }

        public IKeyboardSimulator ModifiedKeyStroke(IEnumerable<VirtualKeyCode> modifierKeyCodes, VirtualKeyCode keyCode)
        {
            return this;
        }
    }

    internal class MouseSimulator : IMouseSimulator
    {
        public IMouseSimulator MoveMouseTo(double absoluteX, double absoluteY)
        {
            return this;
        }

        public IMouseSimulator LeftButtonDown()
        {
            return this;
        }

        public IMouseSimulator LeftButtonUp()
        {
            return this;
        }

        public IMouseSimulator LeftButtonClick()
        {
            return this;
        }

        public IMouseSimulator LeftButtonDoubleClick()
        {
            return this;
        }

        public IMouseSimulator RightButtonClick()
        {
            return this;
        }

        public IMouseSimulator VerticalScroll(int scrollAmountInClicks)
        {
            return this;
        }
    }
}
