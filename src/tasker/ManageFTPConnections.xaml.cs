using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CalvaRex;

namespace tasker
{
    /// <summary>
    /// Interaction logic for ManageFTPConnections.xaml
    /// </summary>
    public partial class ManageFTPConnections : Window
    {
        /// <summary>
        /// With no title bar, dragging anywhere on the window moves it.
        /// </summary>
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            this.DragMove();
        }

        UtilLibrary utils = new UtilLibrary();

        public ManageFTPConnections()
        {
            InitializeComponent();
            this.WindowStartupLocation = WindowStartupLocation.Manual;
            this.Left = Application.Current.MainWindow.Left + 40;
            this.Top = Application.Current.MainWindow.Top + 80;
            // The grid is bound to the shared static list, so adding, editing and removing all
            // change MainWindow.userFTPAccounts directly.
            FTPAccountList.ItemsSource = MainWindow.userFTPAccounts;
        }

        private void addAccount(object sender, EventArgs e)
        {
            AddFTPConnection addFTPWindow = new AddFTPConnection();
            addFTPWindow.ShowDialog();
            // The same list instance is assigned again, so ItemsSource is cleared first to make
            // the grid re-read it.
            FTPAccountList.ItemsSource = null;
            FTPAccountList.ItemsSource = MainWindow.userFTPAccounts;

        }

        /// <summary>
        /// The Edit button lives inside a cell template, so the code walks up the visual tree from
        /// the button to its DataGridRow to find the clicked connection.
        /// </summary>
        private void editAccount(object sender, RoutedEventArgs e)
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
                FTPConnection selectedConnection = (FTPConnection)row.Item;
                AddFTPConnection editFTPWindow = new AddFTPConnection();

                editFTPWindow.editAccount(selectedConnection);
                editFTPWindow.addAccountButton.Content = "Test and update connection";
                editFTPWindow.ShowDialog();
                // Settings are written after the dialog closes, whether it was confirmed or
                // dismissed.
                utils.writeFTPConfigs(MainWindow.userFTPAccounts, MainWindow.appSettings);
            }
            FTPAccountList.ItemsSource = null;
            FTPAccountList.ItemsSource = MainWindow.userFTPAccounts;
        }

        /// <summary>
        /// The clicked row's entry is removed, and the list is then saved. Other entries with the
        /// same Host stay.
        /// </summary>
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
                FTPConnection selectedConnection = (FTPConnection)row.Item;

                for (int i = 0; i < MainWindow.userFTPAccounts.Count; i++)
                {
                    if (MainWindow.userFTPAccounts[i] == selectedConnection)
                    {
                        MainWindow.userFTPAccounts.RemoveAt(i);
                        break;
                    }
                }

                utils.writeFTPConfigs(MainWindow.userFTPAccounts, MainWindow.appSettings);
            }
            FTPAccountList.ItemsSource = null;
            FTPAccountList.ItemsSource = MainWindow.userFTPAccounts;
        }

        private void windowClose(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Writes the current list to the settings and then closes. The X button closes without
        /// writing here, but edit and remove have already saved their changes.
        /// </summary>
        private void saveChanges(object sender, RoutedEventArgs e)
        {
            utils.writeFTPConfigs(MainWindow.userFTPAccounts, MainWindow.appSettings);
            this.Close();
        }

    }
}
