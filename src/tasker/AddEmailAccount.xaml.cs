/*
 * Dialog that collects one email account from four provider options and inserts or replaces it in
 * the shared MainWindow.userEmailAccounts list, matched by Username. Passwords are stored through
 * utils.Protect and read back with utils.Unprotect. ServerParameters is a flat list: SMTP host,
 * port and SSL flag, followed by IMAP host, port and SSL flag. The IMAP three are appended for
 * every provider, so Outlook accounts carry only those three. Incomplete input shows a message in
 * the "addEmailWindowHost" dialog host and leaves the window open. editAccount fills the form from
 * an existing account, and windowClose sets windowOut to null.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MailKit.Net.Pop3;
using System.Collections.ObjectModel;
using CalvaRex;

namespace tasker
{
    public partial class AddEmailAccount : Window
    {
        /// <summary>
        /// The same object is filled on every add attempt, so a retry after a failed check
        /// overwrites fields from the earlier attempt.
        /// </summary>
        private EmailAccount newEmailAccount = new EmailAccount();
        public EmailAccount windowOut
        {
            get { return newEmailAccount; }
            set { newEmailAccount = value; }
        }
        UtilLibrary utils = new UtilLibrary();

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            base.DragMove();
        }

        public AddEmailAccount()
        {
            MaterialDesignThemes.Wpf.Transitions.TransitionAssist.SetDisableTransitions(this, true);
            InitializeComponent();

            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = Application.Current.MainWindow.Left + 60;
            Top = Application.Current.MainWindow.Top + 100;
        }

        private async void addAccount(object sender, EventArgs e)
        {
            // Index order matters to editAccount: 0 to 2 hold SMTP host, port and "SSL" or
            // "NoSSL", and 3 to 5 hold the IMAP values.
            ObservableCollection<String> serverParameters = new ObservableCollection<string>();

            if (rbGmail.IsChecked.Value)
            {
                if (emailAccountGmailTb.Text.Contains("@"))
                {
                    newEmailAccount.Username = emailAccountGmailTb.Text;
                }
                else
                {
                    newEmailAccount.Username = emailAccountGmailTb.Text + "@gmail.com";
                }
                // Stored protected; editAccount reverses this with Unprotect.
                newEmailAccount.Password = utils.Protect(emailPasswordGmailTb.Password);
                newEmailAccount.DisplayName = emailAccountGmailDisplayNameTb.Text;
                serverParameters.Add("smtp.gmail.com");
                serverParameters.Add("587");
                serverParameters.Add("SSL");
                newEmailAccount.Server = "Gmail";
            }
            if (rbHotmail.IsChecked.Value)
            {
                if (emailAccountHotmailTb.Text.Contains("@"))
                {
                    newEmailAccount.Username = emailAccountHotmailTb.Text;
                }
                else
                {
                    newEmailAccount.Username = emailAccountHotmailTb.Text + "@hotmail.com";
                }
                newEmailAccount.Password = utils.Protect(emailPasswordHotmailTb.Password);
                newEmailAccount.DisplayName = emailAccountHotmailDisplayNameTb.Text;
                serverParameters.Add("smtp.hotmail.com");
                serverParameters.Add("587");
                serverParameters.Add("SSL");
                newEmailAccount.Server = "Hotmail";
            }
            if (rbOutlook.IsChecked.Value)
            {
                // Outlook carries no credentials and no SMTP entries, and it skips the
                // completeness check below.
                newEmailAccount.Server = "Outlook";
                newEmailAccount.Username = "Default Outlook account";
                newEmailAccount.Password = "";
            }
            if (rbCustom.IsChecked.Value)
            {
                // Custom keeps the username exactly as typed, with no domain added.
                newEmailAccount.Username = emailAccountSMTPTb.Text;
                newEmailAccount.Password = utils.Protect(emailPasswordSMTPTb.Password);
                newEmailAccount.DisplayName = emailAccountSMTPDisplayNameTb.Text;
                serverParameters.Add(emailAccountSMTPServerTb.Text);
                serverParameters.Add(emailAccountSMTPPortTb.Text);
                if (emailAccountSMTPSSL.IsChecked == true)
                {
                    serverParameters.Add("SSL");
                }
                else
                {
                    serverParameters.Add("NoSSL");
                }
                newEmailAccount.Server = "Custom";
            }

            // Because these are appended after the provider block, Gmail, Hotmail and Custom end
            // up with six entries, while Outlook has three with IMAP at indices 0 to 2.
            serverParameters.Add(emailAccountIMAPServerTb.Text);
            serverParameters.Add(emailAccountIMAPPortTb.Text);
            if (emailAccountIMAPSSL.IsChecked == true)
            {
                serverParameters.Add("SSL");
            }
            else
            {
                serverParameters.Add("NoSSL");
            }

            newEmailAccount.ServerParameters = serverParameters;

            if(newEmailAccount.Server != "Outlook")
            {
                // Custom also needs a non-empty SMTP host at index 0; Gmail and Hotmail fill their
                // hosts themselves.
                if (newEmailAccount.Username == "" || newEmailAccount.Password == "" || (newEmailAccount.Server == "Custom" && newEmailAccount.ServerParameters[0] == ""))
                {
                    await MaterialDesignThemes.Wpf.DialogHost.Show(new DialogContent { Header = "Email account fields incomplete", Subheader = "Please fill out all fields for the account" }, "addEmailWindowHost");
                    // Returning here keeps the window open with the typed values, so the user can
                    // correct them.
                    return;
                }
            }
            
            bool accountFound = false;
            // Every entry whose Username matches is replaced in place, because the loop does not
            // stop at the first match; with no match, the account is appended.
            for (int i = 0; i < MainWindow.userEmailAccounts.Count; i++)
            {
                if (MainWindow.userEmailAccounts[i].Username == newEmailAccount.Username)
                {
                    MainWindow.userEmailAccounts[i] = newEmailAccount;
                    accountFound = true;
                }
            }
            if (accountFound == false)
            {
                MainWindow.userEmailAccounts.Add(newEmailAccount);
            }
            this.Close();
        }

        /// <summary>
        /// Fills the form from a stored account for editing; each provider branch restores only its
        /// own fields. IMAP fields are restored only for Custom, and any other Server value leaves
        /// the form unchanged.
        /// </summary>
        public void editAccount(EmailAccount inputEmailAccount)
        {
            if (inputEmailAccount.Server == "Gmail")
            {
                rbGmail.IsChecked = true;
                // Strips the domain so the box shows the bare name, and addAccount adds it back on
                // save; the text is removed wherever it appears in the username.
                emailAccountGmailTb.Text = inputEmailAccount.Username.Replace("@gmail.com", "");
                emailPasswordGmailTb.Password = utils.Unprotect(inputEmailAccount.Password);
                emailAccountGmailDisplayNameTb.Text = inputEmailAccount.DisplayName;
            }
            else if (inputEmailAccount.Server == "Hotmail")
            {
                rbHotmail.IsChecked = true;
                emailAccountHotmailTb.Text = inputEmailAccount.Username.Replace("@hotmail.com", "");
                emailPasswordHotmailTb.Password = utils.Unprotect(inputEmailAccount.Password);
                emailAccountHotmailDisplayNameTb.Text = inputEmailAccount.DisplayName;
            }
            else if (inputEmailAccount.Server == "Outlook")
            {
                rbOutlook.IsChecked = true;
            }
            else if (inputEmailAccount.Server == "Custom")
            {
                rbCustom.IsChecked = true;
                emailAccountSMTPTb.Text = inputEmailAccount.Username;
                emailPasswordSMTPTb.Password = utils.Unprotect(inputEmailAccount.Password);
                emailAccountSMTPDisplayNameTb.Text = inputEmailAccount.DisplayName;
                // Custom needs at least three entries, holding SMTP host, port and flag at indices
                // 0 to 2.
                emailAccountSMTPServerTb.Text = inputEmailAccount.ServerParameters[0];
                emailAccountSMTPPortTb.Text = inputEmailAccount.ServerParameters[1];
                if (inputEmailAccount.ServerParameters[2] == "SSL")
                {
                    emailAccountSMTPSSL.IsChecked = true;
                }
                else
                {
                    emailAccountSMTPSSL.IsChecked = false;
                }
                // More than three entries means all six are read, so indices 3 to 5 must exist;
                // with exactly three, the IMAP boxes keep their current values.
                if (inputEmailAccount.ServerParameters.Count > 3)
                {
                    emailAccountIMAPServerTb.Text = inputEmailAccount.ServerParameters[3];
                    emailAccountIMAPPortTb.Text = inputEmailAccount.ServerParameters[4];
                    if (inputEmailAccount.ServerParameters[5] == "SSL")
                    {
                        emailAccountIMAPSSL.IsChecked = true;
                    }
                    else
                    {
                        emailAccountIMAPSSL.IsChecked = false;
                    }
                }
                
            }
            
        }

        private void windowClose(object sender, RoutedEventArgs e)
        {
            // Leaves windowOut null when the window is dismissed with the close button.
            this.newEmailAccount = null;
            this.Close();
        }

    }
}
