/*
 * Lists the shared MainWindow.userODBCAccounts in a grid and lets the user add, edit or remove
 * entries. Adding and editing go through AddODBCConnection, which changes that same list in
 * memory. Edit and remove save the list with writeODBCConfigs at once, while add saves nothing
 * until saveChanges runs. windowClose closes without saving, but earlier in-memory changes stay in
 * the list. After each change the grid's ItemsSource is cleared and set again so the grid re-reads
 * the list.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using ADODB;
using MaterialDesignThemes.Wpf;
using CalvaRex;

namespace tasker
{
    /// <summary>
    /// Interaction logic for ManageODBCConnections.xaml
    /// </summary>
    public partial class ManageODBCConnections : Window
    {
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            // Pressing the left button on any part of the window that does not handle the click
            // itself starts a drag that moves the window.
            this.DragMove();
        }

        UtilLibrary utils = new UtilLibrary();

        public ManageODBCConnections()
        {
            InitializeComponent();
            this.WindowStartupLocation = WindowStartupLocation.Manual;
            this.Left = Application.Current.MainWindow.Left + 40;
            this.Top = Application.Current.MainWindow.Top + 80;
            ODBCAccountList.ItemsSource = MainWindow.userODBCAccounts;
        }

        /// <summary>
        /// A new connection exists only in memory here. It is written out when saveChanges runs or
        /// when a later edit or removal saves the list.
        /// </summary>
        private void addAccount(object sender, EventArgs e)
        {
            AddODBCConnection addODBCWindow = new AddODBCConnection();
            addODBCWindow.ShowDialog();
            ODBCAccountList.ItemsSource = null;
            ODBCAccountList.ItemsSource = MainWindow.userODBCAccounts;

        }

        /// <summary>
        /// The clicked button sits inside a grid row, so the visual tree is walked upward until a
        /// DataGridRow is found. If none is found, nothing is edited but the grid is still
        /// refreshed.
        /// </summary>
        private void editAccount(object sender, RoutedEventArgs e)
        {
            DependencyObject obj = sender as Visual;

            while (obj != null && !(obj is DataGridRow))
            {
                obj = VisualTreeHelper.GetParent(obj) as Visual;
            }

            DataGridRow row = obj as DataGridRow;
            if (row != null)
            {
                ODBCConnection selectedConnection = (ODBCConnection)row.Item;
                AddODBCConnection editODBCWindow = new AddODBCConnection();

                editODBCWindow.editAccount(selectedConnection);
                editODBCWindow.addAccountButton.Content = "Test and update connection";
                editODBCWindow.ShowDialog();
                // The list is written even when the edit window was closed without saving, in
                // which case the list is saved unchanged.
                utils.writeODBCConfigs(MainWindow.userODBCAccounts, MainWindow.appSettings);
            }
            // Setting the source to null first makes the grid rebind, because assigning the same
            // list object again would not refresh it.
            ODBCAccountList.ItemsSource = null;
            ODBCAccountList.ItemsSource = MainWindow.userODBCAccounts;
        }

        private void removeAccount(object sender, RoutedEventArgs e)
        {
            DependencyObject obj = sender as Visual;
            //While the obj is not null and not of the type DataGridRow
            while (obj != null && !(obj is DataGridRow))
            {
                //obj will be a parent of the original obj until it is equal to a DataGridRow
                obj = VisualTreeHelper.GetParent(obj) as Visual;
            }

            DataGridRow row = obj as DataGridRow;
            if (row != null)
            {
                ODBCConnection selectedConnection = (ODBCConnection)row.Item;
                // Entries are matched by Name, not by object, and only the first match is removed.
                // If two entries share a name, the earlier one is removed even when the later row
                // was clicked.
                string name = selectedConnection.Name;

                for (int i = 0; i < MainWindow.userODBCAccounts.Count; i++)
                {
                    if (MainWindow.userODBCAccounts[i].Name == name)
                    {
                        MainWindow.userODBCAccounts.RemoveAt(i);
                        break;
                    }
                }

                utils.writeODBCConfigs(MainWindow.userODBCAccounts, MainWindow.appSettings);
            }
            ODBCAccountList.ItemsSource = null;
            ODBCAccountList.ItemsSource = MainWindow.userODBCAccounts;
        }

        private void windowClose(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void saveChanges(object sender, RoutedEventArgs e)
        {
            // Saves whatever the shared list holds at this point, including connections added in
            // this session that have not yet been written.
            utils.writeODBCConfigs(MainWindow.userODBCAccounts, MainWindow.appSettings);
            this.Close();
        }




    }
}
