using System.Windows;

namespace tasker
{
    /// <summary>
    /// Lists the components CalvaRex is built with; opened from About.
    /// </summary>
    public partial class Components : Window
    {
        public Components()
        {
            InitializeComponent();
        }
    }
}
