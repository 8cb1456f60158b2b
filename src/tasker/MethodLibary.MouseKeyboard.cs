using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using WindowsInput;
using WindowsInput.Native;

namespace tasker
{
    public partial class MethodLibary
    {
        #region Mouse and keyboard

        /// <summary>
        /// Splits a recording as AddMethod writes it ('÷'-separated "milliseconds×action" steps, the milliseconds
        /// counted from the start of the recording) into steps, each with its wait after the step before.
        /// </summary>
        internal List<KeyValuePair<long, string>> getRecordingSteps(string recording)
        {
            List<KeyValuePair<long, string>> steps = new List<KeyValuePair<long, string>>();
            long lastTime = 0;
            foreach (string instruction in recording.Split('÷').Where(s => s != ""))
            {
                string[] step = instruction.Split('×');
                long time = long.Parse(step[0]);
                steps.Add(new KeyValuePair<long, string>(time - lastTime, step[1]));
                lastTime = time;
            }
            return steps;
        }

        /// <summary>
        /// Method replaying a recorded mouse and keyboard sequence (Parameters[0]) with its original timing
        /// </summary>
        /// <param name="currentTaskMethod">Method Object</param>
        /// <returns>Result of method execution</returns>
        public MethodResult mouseKeyboardPlayback(Method currentTaskMethod)
        {
            MethodResult result = new MethodResult();
            try
            {
                InputSimulator simulator = new InputSimulator();
                System.Drawing.Rectangle screen = System.Windows.Forms.Screen.PrimaryScreen.Bounds;
                foreach (KeyValuePair<long, string> step in getRecordingSteps(currentTaskMethod.Parameters[0]))
                {
                    Thread.Sleep((int)step.Key);
                    string action = step.Value;
                    if (action.Contains('|'))
                    {
                        string[] position = action.Split('|');
                        simulator.Mouse.MoveMouseTo(double.Parse(position[0]) * 65535 / screen.Width, double.Parse(position[1]) * 65535 / screen.Height);
                    }
                    else if (action == "mlc") simulator.Mouse.LeftButtonClick();
                    else if (action == "mldc") simulator.Mouse.LeftButtonDoubleClick();
                    else if (action == "mrc") simulator.Mouse.RightButtonClick();
                    else if (action == "mrdc") simulator.Mouse.RightButtonClick().RightButtonClick();
                    else if (action == "mlds") simulator.Mouse.LeftButtonDown();
                    else if (action == "mldf") simulator.Mouse.LeftButtonUp();
                    else if (action.StartsWith("mw")) simulator.Mouse.VerticalScroll(int.Parse(action.Substring(2)) / 120);
                    else
                    {
                        // Keys are recorded by their System.Windows.Forms.Keys name, whose value is the virtual key code;
                        // a combination lists the modifier first, then the keys pressed with it after "++".
                        List<VirtualKeyCode> keys = action.Split(new[] { "++" }, StringSplitOptions.None)
                            .Select(k => (VirtualKeyCode)(int)Enum.Parse(typeof(System.Windows.Forms.Keys), k)).ToList();
                        if (keys.Count == 1) simulator.Keyboard.KeyPress(keys[0]);
                        else simulator.Keyboard.ModifiedKeyStroke(keys.Take(keys.Count - 1), keys.Last());
                    }
                }
                result.Status = "Active";
                result.ErrorCode = "0";
                result.ErrorMessage = "-";
            }
            catch (Exception ex)
            {
                result.Status = "Error";
                result.ErrorCode = "1";
                result.ErrorMessage = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// Method moving the mouse to the screen position X (Parameters[0]) and Y (Parameters[1]) in pixels
        /// </summary>
        /// <param name="currentTaskMethod">Method Object</param>
        /// <returns>Result of method execution</returns>
        public MethodResult moveMouse(Method currentTaskMethod)
        {
            return mouseKeyboardPlayback(new Method { Parameters = new System.Collections.ObjectModel.ObservableCollection<string> { "0×" + utils.parseFormula(currentTaskMethod.Parameters[0]) + "|" + utils.parseFormula(currentTaskMethod.Parameters[1]) } });
        }

        #endregion
    }
}
