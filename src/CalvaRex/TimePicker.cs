using System.Windows.Controls;

namespace CalvaRex
{
    /// <summary>
    /// A time entry for the task editor; TextDate holds the time as "hh:mm:ss".
    /// </summary>
    public class TimePicker : UserControl
    {
        private readonly TextBox timeBox = new TextBox { Text = "00:00:00", Width = 80 };

        public TimePicker()
        {
            Content = timeBox;
        }

        public string TextDate
        {
            get { return timeBox.Text; }
            set { timeBox.Text = value; }
        }
    }
}
