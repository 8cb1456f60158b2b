/*
 * Lets the user enter an account name and password for the service logon. saveChanges passes both
 * to UtilLibrary.changeServiceLogon. On success it stops the service and closes the window;
 * otherwise it shows an error dialog in the addServiceUserHost dialog host.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace tasker
{
    public partial class ServiceAccountChange : System.Windows.Window
    {
        UtilLibrary utils = new UtilLibrary();

        public ServiceAccountChange()
        {
            InitializeComponent();
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            this.DragMove();
        }

        private async void saveChanges(object sender, RoutedEventArgs e)
        {
            if (utils.changeServiceLogon(serviceUser.Text, servicePwd.Password))
            {
                utils.stopService();
                Close();
            } else
            {
                // The window stays open on failure so the user can correct the entries, and the
                // await holds here until the dialog is dismissed.
                await MaterialDesignThemes.Wpf.DialogHost.Show(new DialogContent()
                {
                    Header = "User account not found",
                    Subheader = "Please enter an existing account, including the PC name"
                }, "addServiceUserHost");
            }
            
        }

        private void windowClose(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
