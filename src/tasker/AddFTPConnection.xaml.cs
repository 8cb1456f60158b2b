/*
 * Dialog that builds an FTP or SFTP connection record, tests it, and inserts or replaces it in the
 * shared MainWindow.userFTPAccounts list, matched by host and type together. The password is
 * stored through utils.Protect and unprotected only when credentials are needed. The FTP branch
 * builds and configures an FtpWebRequest without sending it, so its catch sees only errors from
 * building the request, such as a malformed URI. The SFTP branch opens and closes a real
 * connection. A failure message or a missing host is shown in the "addFTPWindowHost" dialog host
 * and keeps the window open.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Net;
using Renci.SshNet;
using Renci.SshNet.Common;
using System.Collections.ObjectModel;
using CalvaRex;

namespace tasker
{
    public partial class AddFTPConnection : Window
    {
        private FTPConnection newFTPAccount = new FTPConnection();
        public FTPConnection windowOut
        {
            get { return newFTPAccount; }
            set { newFTPAccount = value; }
        }
        UtilLibrary utils = new UtilLibrary();
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            base.DragMove();
        }

        public AddFTPConnection()
        {
            MaterialDesignThemes.Wpf.Transitions.TransitionAssist.SetDisableTransitions(this, true);
            InitializeComponent();
        }

        private async void addAccount(object sender, EventArgs e)
        {
            // Set by either branch on failure; when no option is checked, both stay at their
            // defaults and the record is saved untested.
            bool ftpConFailed = false;
            string ftpExceptionMessage = "";
            ObservableCollection<String> serverParameters = new ObservableCollection<string>();
            if (rbFTP.IsChecked.Value)
            {
                newFTPAccount.Type = "FTP";
                newFTPAccount.Host = ftpHost.Text;
                newFTPAccount.Username = ftpUsername.Text;
                newFTPAccount.Pwd = utils.Protect(ftpPw.Password);
                // Stores the checkbox text, "True" or "False", which is later compared to "true"
                // ignoring case.
                newFTPAccount.SSL = ftpSSL.IsChecked.ToString();

                try
                {
                    String newHost = newFTPAccount.Host;
                    if (!newHost.ToLower().StartsWith("ftp:"))
                    {
                        newHost = "ftp://" + newHost;
                    }
                    // WebRequest.Create throws for a host that does not form a valid URI, and the
                    // catch turns that into the failure message.
                    FtpWebRequest request = (FtpWebRequest)WebRequest.Create(newHost);
                    request.Method = WebRequestMethods.Ftp.ListDirectoryDetails;

                    // Credentials are attached only when a username is given, so an empty username
                    // means no credentials are set.
                    if (newFTPAccount.Username != "")
                    {
                        request.Credentials = new NetworkCredential(newFTPAccount.Username, utils.Unprotect(newFTPAccount.Pwd));
                    }

                    if (newFTPAccount.SSL.ToLower() == "true")
                    {
                        request.EnableSsl = true;
                    }
                }
                catch (Exception exception)
                {
                    ftpConFailed = true;
                    ftpExceptionMessage = exception.Message;
                }
            }
            else if (rbSFTP.IsChecked.Value)
            {
                newFTPAccount.Type = "SFTP";
                newFTPAccount.Host = sftpHost.Text;
                // The port stays text here and is parsed only in the connect test below.
                newFTPAccount.Port = sftpPort.Text;
                newFTPAccount.Username = sftpUsername.Text;
                newFTPAccount.Pwd = utils.Protect(sftpPw.Password);
                try
                {
                    // A real connect test. A non-numeric port makes Parse throw, and that is
                    // reported as the failure message.
                    // The using block disposes the client also when Connect throws.
                    using (var sftpClient = new SftpClient(newFTPAccount.Host, Int32.Parse(newFTPAccount.Port), newFTPAccount.Username, utils.Unprotect(newFTPAccount.Pwd)))
                    {
                        sftpClient.Connect();

                        // This path sets the failure flag without a message, so the dialog shows
                        // an empty subheader.
                        if (sftpClient.IsConnected == false)
                        {
                            ftpConFailed = true;
                        }
                        sftpClient.Disconnect();
                    }
                }
                catch (Exception exception)
                {
                    ftpConFailed = true;
                    ftpExceptionMessage = exception.Message;
                }


            }
            if(ftpConFailed == true)
            {
                // Returns before touching the shared list, so a failed test leaves it unchanged.
                await MaterialDesignThemes.Wpf.DialogHost.Show(new DialogContent { Header = "Connection failed", Subheader = ftpExceptionMessage }, "addFTPWindowHost");
                return;
            }
            

            bool ftpAccountFound = false;
            for (int i = 0; i < MainWindow.userFTPAccounts.Count; i++)
            {
                // Matching on host and type lets one FTP entry and one SFTP entry share a host;
                // every match is replaced.
                if (MainWindow.userFTPAccounts[i].Host == newFTPAccount.Host && MainWindow.userFTPAccounts[i].Type == newFTPAccount.Type)
                {
                    MainWindow.userFTPAccounts[i] = newFTPAccount;
                    ftpAccountFound = true;
                }
            }

            // Only the host is required; username and password may be empty.
            if (newFTPAccount.Host == "")
            {
                await MaterialDesignThemes.Wpf.DialogHost.Show(new DialogContent { Header = "Connection fields incomplete", Subheader = "Please fill out all fields for the connection" }, "addFTPWindowHost");
                return;
            }
            
            if (ftpAccountFound == false)
            {
                MainWindow.userFTPAccounts.Add(newFTPAccount);
            }
            this.Close();
        }

        /// <summary>
        /// Fills the form from a stored connection; an empty Pwd is skipped so Unprotect is never
        /// called on it. SFTP has no SSL box, and Type values other than FTP or SFTP leave the form
        /// unchanged.
        /// </summary>
        public void editAccount(FTPConnection inputFTPConnection)
        {
            if (inputFTPConnection.Type == "FTP")
            {
                rbFTP.IsChecked = true;
                ftpHost.Text = inputFTPConnection.Host;
                ftpUsername.Text = inputFTPConnection.Username;
                if (inputFTPConnection.Pwd != "") { ftpPw.Password = utils.Unprotect(inputFTPConnection.Pwd); }
                // Accepts "True" or "true"; any other text, including an empty string, unchecks
                // the box.
                if (inputFTPConnection.SSL.ToLower() == "true")
                {
                    ftpSSL.IsChecked = true;
                }
                else
                {
                    ftpSSL.IsChecked = false;
                }
            }
            else if (inputFTPConnection.Type == "SFTP")
            {
                rbSFTP.IsChecked = true;
                sftpHost.Text = inputFTPConnection.Host;
                sftpUsername.Text = inputFTPConnection.Username;
                if (inputFTPConnection.Pwd != "") { sftpPw.Password = utils.Unprotect(inputFTPConnection.Pwd); }
                sftpPort.Text = inputFTPConnection.Port;
            }

        }

        private void windowClose(object sender, RoutedEventArgs e)
        {
            // Leaves windowOut null when the window is dismissed with the close button.
            this.newFTPAccount = null;
            this.Close();
        }

    }
}
