// Stand-in for Gma.System.MouseKeyHook (global mouse and keyboard hooks), written for CalvaRex: only the members
// CalvaRex calls. No hook is installed here, so the events never fire.
using System;
using System.Windows.Forms;

namespace Gma.System.MouseKeyHook
{
    /// <summary>Hands out hook event sources.</summary>
    public static class Hook
    {
        /// <summary>Events of the whole desktop's mouse and keyboard.</summary>
        public static IKeyboardMouseEvents GlobalEvents()
        {
            return new GlobalEventSource();
        }
    }

    /// <summary>Mouse and keyboard events of one hook.</summary>
    public interface IKeyboardMouseEvents : IDisposable
    {
        event KeyEventHandler KeyDown;
        event KeyEventHandler KeyUp;
        event MouseEventHandler MouseClick;
        event MouseEventHandler MouseDoubleClick;
        event MouseEventHandler MouseDragStarted;
        event MouseEventHandler MouseDragFinished;
        event MouseEventHandler MouseWheel;
        event EventHandler<MouseEventExtArgs> MouseMoveExt;
    }

    /// <summary>Mouse event data of a hook.</summary>
    public class MouseEventExtArgs : MouseEventArgs
    {
        internal MouseEventExtArgs(MouseButtons button, int clicks, int x, int y, int delta)
            : base(button, clicks, x, y, delta)
        {
        }
    }

    /// <summary>The global hook; nothing is hooked, so handlers are accepted and never called.</summary>
    internal class GlobalEventSource : IKeyboardMouseEvents
    {
        public event KeyEventHandler KeyDown { add { } remove { } }
        public event KeyEventHandler KeyUp { add { } remove { } }
        public event MouseEventHandler MouseClick { add { } remove { } }
        public event MouseEventHandler MouseDoubleClick { add { } remove { } }
        public event MouseEventHandler MouseDragStarted { add { } remove { } }
        public event MouseEventHandler MouseDragFinished { add { } remove { } }
        public event MouseEventHandler MouseWheel { add { } remove { } }
        public event EventHandler<MouseEventExtArgs> MouseMoveExt { add { } remove { } }

        public void Dispose()
        {
        }
    }
}
