using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CalvaRex;

namespace tasker
{
    /// <summary>
    /// Interaction logic for ManageEmailAccounts.xaml
    /// </summary>
    public partial class ManageEmailAccounts : Window
    {
        UtilLibrary utils = new UtilLibrary();
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            // DragMove lets the borderless window (WindowStyle None) be moved by pressing anywhere
            // on its body.
            this.DragMove();
        }
        /// <summary>
        /// Constructor assigns the item source of data grid to user email accounts
        /// </summary>
        public ManageEmailAccounts()
        {
            InitializeComponent();
            // Manual placement is needed for Left and Top to take effect; the window opens 40
            // right and 80 below the main window's top-left corner, e.g. main at (100,50) gives
            // (140,130).
            this.WindowStartupLocation = WindowStartupLocation.Manual;
            this.Left = Application.Current.MainWindow.Left + 40;
            this.Top = Application.Current.MainWindow.Top + 80;

            // The grid shows the shared account list from MainWindow directly, so removals here
            // change that list in place.
            this.EmailAccountList.ItemsSource = MainWindow.userEmailAccounts;
        }
        /// <summary>
        /// Event handler for the add account button, opens the add account window then assigns items source of data grid to updated account list
        /// </summary>
        /// <param name="sender">standard sender object</param>
        /// <param name="e">standard event handler</param>
        private void addAccount(object sender, EventArgs e)
        {
            AddEmailAccount addEmailAccount = new AddEmailAccount();
            addEmailAccount.ShowDialog();
            // Clearing ItemsSource first makes the grid rebuild its rows; reassigning the same
            // list instance alone would not show items added by the dialog, since the List
            // raises no change notifications.
            this.EmailAccountList.ItemsSource = null;
            this.EmailAccountList.ItemsSource = MainWindow.userEmailAccounts;
        }
        /// <summary>
        /// Locates the row whose edit button is pressed, opens the add account window, finds and assigns the selected email account to the add account field method
        /// </summary>
        /// <param name="sender">standard sender object</param>
        /// <param name="e">standard event handler</param>
        private void editAccount(object sender, RoutedEventArgs e)
        {
            // Find selected row
            for (Visual row = sender as Visual; row != null; row = VisualTreeHelper.GetParent(row) as Visual)
            {
                if (row is DataGridRow)
                {
                    EmailAccount myAcct = ((EmailAccount)(((DataGridRow)row).Item));
                    // Open add account window
                    AddEmailAccount addEmailAccount = new AddEmailAccount();
                    addEmailAccount.editAccount(myAcct);
                    addEmailAccount.addAccountButton.Content = "Update account";
                    addEmailAccount.ShowDialog();

                    // Saves after the dialog closes, whether or not the user changed anything, so
                    // every edit is written to the settings file.
                    utils.writeEmailConfigs(MainWindow.userEmailAccounts, MainWindow.appSettings);
                    break;
                }

            }
            this.EmailAccountList.ItemsSource = null;
            this.EmailAccountList.ItemsSource = MainWindow.userEmailAccounts;
        }
        /// <summary>
        /// Locates the row whose remove button is pressed, removes account from the list of saved accounts
        /// </summary>
        /// <param name="sender">standard sender object</param>
        /// <param name="e">standard event handler</param>
        private void removeAccount(object sender, RoutedEventArgs e)
        {
            for (Visual row = sender as Visual; row != null; row = VisualTreeHelper.GetParent(row) as Visual)
            {
                if (row is DataGridRow)
                {
                    string myUsername = ((EmailAccount)(((DataGridRow)row).Item)).Username;
                    // Removes only the first account with a matching Username; a second account
                    // sharing that username stays in the list.
                    for(int i = 0; i < MainWindow.userEmailAccounts.Count; i++)
                    {
                        if(MainWindow.userEmailAccounts[i].Username == myUsername)
                        {
                            MainWindow.userEmailAccounts.RemoveAt(i);
                            break;
                        }
                        
                    }
                    // Writes even when no match was found, so the file is rewritten with the
                    // unchanged list.
                    utils.writeEmailConfigs(MainWindow.userEmailAccounts, MainWindow.appSettings);
                    break;
                }
                
            }
            this.EmailAccountList.ItemsSource = null;
            this.EmailAccountList.ItemsSource = MainWindow.userEmailAccounts;
        }
        /// <summary>
        /// Closes the window
        /// </summary>
        /// <param name="sender">standard sender object</param>
        /// <param name="e">standard event handler</param>
        private void windowClose(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Event handler for the save changes button, saves the current runtime list of email accounts to file
        /// </summary>
        /// <param name="sender">standard sender object</param>
        /// <param name="e">standard event handler</param>
        private void saveChanges(object sender, RoutedEventArgs e)
        {
            utils.writeEmailConfigs(MainWindow.userEmailAccounts, MainWindow.appSettings);
            this.Close();

        }
    }
}
