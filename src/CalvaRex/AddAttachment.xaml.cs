/*
 * Dialog that packs one attachment choice into a single string. The checked radio button picks
 * File, Image or Database data, and the matching fields are joined with "¢" into output. Callers
 * read that string through windowOut after the window closes, and closing through windowClose
 * leaves it empty. The window opens offset from the main window and can be dragged with the left
 * mouse button.
 */
using System;
using System.Data.Odbc;
using System.Data.OleDb;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Controls.Primitives;
using System.Windows.Ink;
using Microsoft.Win32;
using MaterialDesignThemes.Wpf;
using tasker;

namespace CalvaRex {
    /// <summary>
    ///     Interaction logic for AddAttachment.xaml
    /// </summary>
    public partial class AddAttachment : Window {
        /// <summary>
        /// Stays "" unless addAttachment fills it, so an empty windowOut after closing means
        /// nothing was chosen.
        /// </summary>
        private string output = "";
        private UtilLibrary utils = new UtilLibrary();
        public String windowOut {
            get { return output; }
            set { output = value; }
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e) {
            base.OnMouseLeftButtonDown(e);
            DragMove();
        }
       
        public AddAttachment() {
			//disable animation on dialog show (window animations)
			MaterialDesignThemes.Wpf.Transitions.TransitionAssist.SetDisableTransitions(this, true);
            InitializeComponent();
            WindowStartupLocation = WindowStartupLocation.Manual;
            // Manual startup location makes WPF honour these values, placing the dialog 60 right
            // of and 100 below the main window's top-left corner.
            Left = Application.Current.MainWindow.Left + 60;
            Top = Application.Current.MainWindow.Top + 100;
        }
      
        private void windowClose(object sender, RoutedEventArgs e) {
            output = "";
            Close();
        }
        
        private async void addAttachment(object sender, EventArgs e) {
            //get output of component
            if ((bool)rbFile.IsChecked) {
                // Example: path "a.txt" gives "File¢a.txt".
                output = "File" + "¢" + filePathFile.Text;
            } else if ((bool)rbImage.IsChecked) {
				// Image output has three fields: "Image¢path¢tag".
				output = "Image";
				output += "¢" + filePathImage.Text;
                output += "¢" + imageTag.Text;
            } else if ((bool)rbDatabase.IsChecked) {
				output = "Database data";
				output += "¢" + dataSourceODBC.Text;
                // Semicolons in the query become spaces, so "SELECT a FROM t;" is stored as
                // "SELECT a FROM t ".
                output += "¢" + dataSourceODBCSQL.Text.Replace(';', ' ');
                output += "¢" + tableTag.Text;
            }

            //close window
            Close();
        }
        
        public void openFileDialogButton(object sender, RoutedEventArgs e) {
            Button fileBut = (Button)sender;
            OpenFileDialog fileDialog = new OpenFileDialog();
            fileDialog.Filter = "All files (*.*)|*.*";

            if ((bool)fileDialog.ShowDialog()) {
                // Any state other than File checked sends the chosen path to the image field.
                if ((bool)rbFile.IsChecked) {
                    filePathFile.Text = fileDialog.FileName;
                } else {
                    filePathImage.Text = fileDialog.FileName;
                }
            }
        }

        private void fillODBCConnections(object sender, EventArgs e) {
            ComboBox s = (ComboBox)sender;
            // Binds to the shared MainWindow.userODBCAccounts list, and Refresh re-reads it before
            // the first entry is selected.
            s.ItemsSource = MainWindow.userODBCAccounts;
            s.Items.Refresh();
            s.SelectedIndex = 0;
        }

        private void addODBCAccount(object sender, EventArgs e) {
            ManageODBCConnections manageODBCConnections = new ManageODBCConnections();
            // Opened modally, so this dialog waits until the connection manager closes.
            manageODBCConnections.ShowDialog();
        }
    }
}
