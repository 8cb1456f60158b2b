using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Forms;
using Microsoft.Win32;
using MaterialDesignThemes.Wpf;
using tasker;

namespace CalvaRex
{
    public partial class ServiceAccountChange : Window
    {
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            this.DragMove();
        }
        UtilLibrary utils = new UtilLibrary();
        public ServiceAccountChange()
        {
            InitializeComponent();
        }

        private async void saveChanges(object sender, RoutedEventArgs e)
        {
            // A false result is shown as an unknown account.
            if (utils.changeServiceLogon(serviceUser.Text, servicePwd.Password))
            {
                // The service is stopped once the account changes, so it has to be started again
                // to pick up the new logon; it is started with the window's start arguments when
                // it was running.
                bool serviceWasRunning = utils.isServiceRunning();
                utils.stopService();
                if (serviceWasRunning)
                {
                    MainWindow mainWindow = (MainWindow)System.Windows.Application.Current.MainWindow;
                    utils.startService(mainWindow.exePath + "\\config\\", mainWindow.scheduler);
                }
                Close();
            }
            else
                await DialogHost.Show(new DialogContent
                {
                    Header = "User account not found",
                    Subheader = "Please enter an existing account, including the PC name"
                }, "addServiceUserHost");
        }
        /// <summary>
        /// Closes without saving anything.
        /// </summary>
        private void windowClose(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
