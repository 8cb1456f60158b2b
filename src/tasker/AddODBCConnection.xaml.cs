/*
 * Collects a database connection from the user, either as a name plus a connection string or as an
 * Access database file path, and tests it by opening it through ADO. On success it adds the
 * connection to the shared MainWindow.userODBCAccounts list or replaces the matching entry.
 * editAccount fills the form from an existing connection before the window is shown. addAccount
 * builds the result in newODBCConnection, which windowOut exposes. Failures are shown in the
 * dialog host named addODBCWindowHost and the window stays open. This window changes the list only
 * in memory and writes no configuration itself.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using Microsoft.Win32;
using ADODB;
using MaterialDesignThemes.Wpf;
using CalvaRex;

namespace tasker
{
    /// <summary>
    /// Interaction logic for AddODBCConnection.xaml
    /// </summary>
    public partial class AddODBCConnection : Window
    {
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            this.DragMove();
        }

        /// <summary>
        /// The same object is reused on every click of the add button, so a retry after a failed
        /// test overwrites it. windowClose sets it to null.
        /// </summary>
        private ODBCConnection newODBCConnection = new ODBCConnection();
        public ODBCConnection windowOut { get { return newODBCConnection; } set { newODBCConnection = value; } }

        UtilLibrary utils = new UtilLibrary();

        public AddODBCConnection()
        {
            MaterialDesignThemes.Wpf.Transitions.TransitionAssist.SetDisableTransitions(this, true);

            InitializeComponent();
            this.WindowStartupLocation = WindowStartupLocation.Manual;
            this.Left = Application.Current.MainWindow.Left + 60;
            this.Top = Application.Current.MainWindow.Top + 100;
        }

        private async void addAccount(object sender, EventArgs e)
        {
            string nameOut = connectionName.Text;
            string connectionStringOut = connectionDSN.Text;
            string encryptionOut = connectionStringEncryption.IsChecked.ToString();
            string dbPathOut = accessDBPath.Text;
            string testResponse = "";

            // In Access mode the name comes from the file name and encryption is never used. For
            // example, C:\data\sales.accdb gives the name sales.accdb and the connection string
            // Provider=Microsoft.ACE.OLEDB.12.0;Data Source=C:\data\sales.accdb.
            if (rbAccess.IsChecked == true)
            {
                newODBCConnection.Name = System.IO.Path.GetFileName(dbPathOut);
                newODBCConnection.ConnectionString = "Provider=Microsoft.ACE.OLEDB.12.0;Data Source=" + dbPathOut;
                newODBCConnection.Encryption = "False";
            }
            else
            {
                newODBCConnection.Name = nameOut;
                newODBCConnection.ConnectionString = connectionStringOut;
                newODBCConnection.Encryption = encryptionOut;
            }

            // The test runs on the plain connection string. Protection is applied only afterwards,
            // so when Encryption is "True" the stored string is in protected form.
            testResponse = testConnection(newODBCConnection);

            if (newODBCConnection.Encryption == "True")
            {
                newODBCConnection.ConnectionString = utils.Protect(newODBCConnection.ConnectionString);
            }

            if (testResponse == "")
            {
                bool updateFlag = false;

                // Every entry whose Name matches is replaced, not just the first one. updateFlag
                // then stops the connection from also being appended.
                for (int i = 0; i < MainWindow.userODBCAccounts.Count; i++)
                {
                    if (MainWindow.userODBCAccounts[i].Name == newODBCConnection.Name)
                    {
                        MainWindow.userODBCAccounts[i] = newODBCConnection;
                        updateFlag = true;
                    }
                }

                // The form stays open only when the name or string box is empty and the Access
                // path is also empty, so a filled path alone lets the save go ahead.
                if (nameOut == "" || connectionStringOut == "")
                {
                    if (dbPathOut == "")
                    {
                        await DialogHost.Show(new DialogContent { Header = "Connection fields incomplete", Subheader = "Please fill out all fields for the database connection" }, "addODBCWindowHost");
                        return;
                    }
                }

                if (!updateFlag)
                    MainWindow.userODBCAccounts.Add(newODBCConnection);

                this.Close();
            }
            else
            {
                // Suggests the build with the other bitness: a 64-bit process suggests the 32-bit
                // version, and a 32-bit process suggests the 64-bit one.
                string otherBitness = "64bit (x64)";
                if(Environment.Is64BitProcess == true)
                {
                    otherBitness = "32bit (x86)";
                }

                await DialogHost.Show(new DialogContent { Header = "Connection could not be established", Subheader = testResponse + Environment.NewLine + "(You may need to use the " + otherBitness + " version of CalvaRex)" }, "addODBCWindowHost");

            }

        }

        /// <summary>
        /// Chooses Access mode when the name contains accdb or mdb, and recovers the path by
        /// stripping the provider prefix that addAccount adds. Otherwise a string that was stored
        /// encrypted is unprotected for display and the checkbox is set to match.
        /// </summary>
        public void editAccount(ODBCConnection inputODBCConnection)
        {


            if (inputODBCConnection.Name.Contains("accdb") || inputODBCConnection.Name.Contains("mdb"))
            {
                rbAccess.IsChecked = true;
                rbConnectionString.IsChecked = false;
                accessDBPath.Text = inputODBCConnection.ConnectionString.Replace("Provider=Microsoft.ACE.OLEDB.12.0;Data Source=", "");
            }
            else
            {
                rbAccess.IsChecked = false;
                rbConnectionString.IsChecked = true;
                connectionName.Text = inputODBCConnection.Name;
                if (inputODBCConnection.Encryption == "True")
                {
                    connectionDSN.Text = utils.Unprotect(inputODBCConnection.ConnectionString);
                    connectionStringEncryption.IsChecked = true;
                }
                else
                {
                    connectionDSN.Text = inputODBCConnection.ConnectionString;
                    connectionStringEncryption.IsChecked = false;
                }
            }
        }

        /// <summary>
        /// The chosen file need not exist. The placeholder file name is stripped from the result,
        /// so accepting the dialog without typing a name leaves only the folder path.
        /// </summary>
        public void openFileDialogButton(object sender, RoutedEventArgs e)
        {
            Button thisBtn = (Button)sender;
            int selectedIndex = int.Parse(thisBtn.Tag.ToString().Substring(5));

            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Multiselect = false;
            openFileDialog.Filter = "All files (*.*)|*.*";
            openFileDialog.CheckFileExists = false;
            openFileDialog.CheckPathExists = false;
            openFileDialog.ValidateNames = false;
            openFileDialog.FileName = "(Enter filename)";
            openFileDialog.Filter = "Access database|*.accdb;*.mdb|All files (*.*)|*.*";

            var result = openFileDialog.ShowDialog();

            if (result == true)
            {
                accessDBPath.Text = openFileDialog.FileName.Replace("(Enter filename)", "");
            }


        }

        /// <summary>
        /// Returns an empty string on success and the exception message on failure; addAccount uses
        /// this both as its success test and as its error text.
        /// </summary>
        private string testConnection(ODBCConnection inputConnection)
        {
            try
            {

                Connection dbCon = new ADODB.ConnectionClass();
                dbCon.ConnectionString = inputConnection.ConnectionString;
                try
                {
                    // adPromptCompleteRequired lets the provider prompt only for missing required
                    // details. If setting Prompt throws, the error is ignored and the open is
                    // still attempted.
                    dbCon.Properties["Prompt"].Value = ADODB.ConnectPromptEnum.adPromptCompleteRequired;
                }
                catch (Exception ex)
                {
                }
                // Passing -1 leaves the open options unspecified. The connection is closed right
                // away because only the ability to open it is being checked.
                dbCon.Open("", "", "", -1);

                dbCon.Close();
                return "";


            }
            catch (Exception e)
            {
                return e.Message;
            }
        }

        private void windowClose(object sender, RoutedEventArgs e)
        {
            // After a cancel, windowOut returns null.
            newODBCConnection = null;
            this.Close();
        }




    }
}
