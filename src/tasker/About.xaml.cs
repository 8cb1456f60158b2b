/*
 * Shows the about window next to the main window and lets it be moved by dragging with the left
 * mouse button. Each hyperlink handler opens its target through the shell, or shows the components
 * dialog, and marks the navigation as handled.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;

namespace tasker
{
    public partial class About : Window
    {
        /// <summary>
        /// Pressing the left button on any part of the window that does not handle the click itself
        /// starts a drag that moves the window.
        /// </summary>
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            this.DragMove();
        }

        /// <summary>
        /// The window is offset from the main window's top-left corner, so
        /// Application.Current.MainWindow must already be set.
        /// </summary>
        public About()
        {
            InitializeComponent();
            this.WindowStartupLocation = WindowStartupLocation.Manual;
            this.Left = Application.Current.MainWindow.Left + 40;
            this.Top = Application.Current.MainWindow.Top + 80;
        }

        private void windowClose(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void contact(object sender, RequestNavigateEventArgs e)
        {
            ProcessStartInfo psi = new ProcessStartInfo("mailto:" + "contact@support.example");
            Process.Start(psi);
            // Marking the event as handled stops the hyperlink's own navigation once the shell has
            // opened the target.
            e.Handled = true;
        }

        private void components(object sender, RequestNavigateEventArgs e)
        {
            Components components = new Components();
            components.ShowDialog();
            e.Handled = true;
        }

        private void iconsLink(object sender, RequestNavigateEventArgs e)
        {
            ProcessStartInfo psi = new ProcessStartInfo("http://icons8.com");
            Process.Start(psi);
            e.Handled = true;
        }


    }
}
