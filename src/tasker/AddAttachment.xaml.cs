/*
 * Dialog that builds one attachment description string from whichever radio option is checked and
 * exposes it through windowOut once the window closes. Fields are joined with a "¢" separator, and
 * the first field names the kind: "File", "Image" or "Database data". The browse button writes the
 * chosen path into the file or image box depending on the radio state. The ODBC combo box is
 * filled from the shared MainWindow.userODBCAccounts list, and a second button opens the
 * connection manager. Closing through windowClose leaves windowOut empty.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CalvaRex;

namespace tasker
{
    public partial class AddAttachment : Window
    {
        /// <summary>
        /// Stays empty if the window is closed with windowClose; if no radio option is checked when
        /// adding, it keeps whatever it held before.
        /// </summary>
        private String output = "";
        public String windowOut
        {
            get { return output; }
            set { output = value; }
        }
        UtilLibrary utils = new UtilLibrary();

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            base.DragMove();
        }

        public AddAttachment()
        {
            MaterialDesignThemes.Wpf.Transitions.TransitionAssist.SetDisableTransitions(this, true);
            InitializeComponent();

            WindowStartupLocation = WindowStartupLocation.Manual;
            // Opens offset 60 units right and 100 down from the main window's top-left corner, so
            // Application.Current.MainWindow must already exist.
            Left = Application.Current.MainWindow.Left + 60;
            Top = Application.Current.MainWindow.Top + 100;
        }

        private void windowClose(object sender, RoutedEventArgs e)
        {
            output = "";
            this.Close();
        }

        /// <summary>
        /// Example: Image checked, path C:\a.png and tag logo give "Image¢C:\a.png¢logo"; File
        /// gives two fields, Image three and Database four.
        /// </summary>
        private async void addAttachment(object sender, EventArgs e)
        {
            const string separator = "¢";
            if (rbFile.IsChecked == true)
            {
                output = "File" + separator + filePathFile.Text;
            }
            else if (rbImage.IsChecked == true)
            {
                output = "Image";
                output += separator + filePathImage.Text;
                output += separator + imageTag.Text;
            }
            else if (rbDatabase.IsChecked == true)
            {
                output = "Database data";
                output += separator + dataSourceODBC.Text;
                // Semicolons in the SQL text become spaces, so "SELECT 1;" is stored as "SELECT 1
                // ".
                output += separator + dataSourceODBCSQL.Text.Replace(';',' ');
                output += separator + tableTag.Text;
            }

            Close();
        }

        public void openFileDialogButton(object sender, RoutedEventArgs e)
        {
            Button clickedButton = (Button)sender;
            Microsoft.Win32.OpenFileDialog dialog = new Microsoft.Win32.OpenFileDialog();
            dialog.Filter = "All files (*.*)|*.*";
            var result = dialog.ShowDialog();
            if (result == true)
            {
                // Every state other than File checked, including Database, sends the path to the
                // image box.
                if (rbFile.IsChecked == true)
                {
                    filePathFile.Text = dialog.FileName;
                }
                else
                {
                    filePathImage.Text = dialog.FileName;
                }
            }

        }

        private void fillODBCConnections(object sender, EventArgs e)
        {
            ComboBox obj = (ComboBox)sender;
            obj.ItemsSource = MainWindow.userODBCAccounts;
            obj.Items.Refresh();
            // Selects the first shared ODBC entry each time the box raises this event.
            obj.SelectedIndex = 0;
        }

        private void addODBCAccount(object sender, EventArgs e)
        {
            ManageODBCConnections addSourceWindow = new ManageODBCConnections();
            // ShowDialog blocks until the manager closes; the combo box is filled again only when
            // its own event fires.
            addSourceWindow.ShowDialog();
        }

    }
}
