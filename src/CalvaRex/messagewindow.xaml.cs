/*
 * A message window that opens centred on the screen, can be dragged by pressing the left mouse
 * button anywhere on it, and closes through a routed-event handler.
 */
using MaterialDesignThemes.Wpf;
using System.Windows;
using System.Windows.Input;

namespace CalvaRex
{
    public partial class MessageWindow : Window
    {
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            // DragMove needs the left button to be held down, which is always the case inside this
            // override.
            this.DragMove();
        }

        public MessageWindow()
        {
            this.InitializeComponent();
            this.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
        }
        private void windowClose(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
