/*
 * Turns a recorded input string into RecordingItem rows for display. The string is split on '÷'
 * into steps, and each step holds a millisecond timestamp and an action code separated by '×'.
 * Steps containing '|' are mouse moves, and each run of them collapses into one "Move the mouse"
 * row. Other steps get readable labels. ConvertBack is not supported.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows.Data;
using tasker;



namespace CalvaRex
{
    class recordingConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string[] instruction = ((string)value).Split('÷');
            UtilLibrary utilLibrary = new UtilLibrary();
            ObservableCollection<RecordingItem> actions = new ObservableCollection<RecordingItem>();

            // Marks whether the previous non-empty step was a move, so a run of move steps adds
            // only its first row. Empty steps leave the flag unchanged, and any non-move step
            // resets it.
            Boolean lastWasMove = false;

            for (int i = 0; i < instruction.Length; i++)
            {
                if (instruction[i] != "")
                {
                    if (!instruction[i].Contains('|'))
                    {
                        string[] action = instruction[i].Split('×');

                        RecordingItem item = new RecordingItem();
                        // Converts milliseconds to seconds, e.g. "1500" becomes "1.5s". Parsing
                        // and formatting follow the current thread culture.
                        item.Timestamp = (Double.Parse(action[0]) / 1000).ToString() + "s";

                        // A one-character code is a typed key, e.g. "a" gives "Type a".
                        if (action[1].Length == 1)
                        {
                            item.Action = "Type " + action[1];
                        }
                        else
                        {
                            // Replacements act on substrings anywhere in the code, in this order.
                            // For example, "mldc" becomes "Mouse left double click" because it
                            // contains no "mlc".
                            item.Action = action[1]
                                .Replace("++", "+")
                                .Replace("mlc", "Mouse left click")
                                .Replace("mldc", "Mouse left double click")
                                .Replace("mrc", "Mouse right click");

                            item.Action = item.Action
                                .Replace("mrdc", "Mouse right double click")
                                .Replace("mlds", "Mouse drag start")
                                .Replace("mldf", "Mouse drag finish")
                                .Replace("mw", "Mouse wheel move:");
                        }
                        actions.Add(item);

                        lastWasMove = false;
                    }
                    else
                    {
                        if (!lastWasMove)
                        {
                            // Only the timestamp of the first move in a run is shown.
                            string[] action = instruction[i].Split('×');

                            RecordingItem item = new RecordingItem();
                            item.Timestamp = (Double.Parse(action[0]) / 1000).ToString() + "s";
                            item.Action = "Move the mouse";
                            actions.Add(item);

                            lastWasMove = true;
                        }
                    }
                }
            }
            return actions;

        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
