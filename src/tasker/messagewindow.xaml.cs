/*
 * A window that opens centred on the screen, moves when dragged with the left mouse button
 * anywhere on it, and closes through windowClose.
 */
using System.Windows;
using System.Windows.Input;

namespace tasker
{
    public partial class MessageWindow : System.Windows.Window
    {
        public MessageWindow()
        {
            InitializeComponent();
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            this.DragMove();
        }

        private void windowClose(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
