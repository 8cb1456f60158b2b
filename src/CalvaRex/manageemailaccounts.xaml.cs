/*
 * Lets the user add, edit and remove the email accounts in the shared static list
 * MainWindow.userEmailAccounts, shown in the EmailAccountList grid. Adding and editing open an
 * AddEmailAccount dialog modally, and row buttons locate their account through the DataGridRow
 * that contains them. Edits, removals and saveChanges write the whole list with
 * MainWindow.appSettings through writeEmailConfigs, and the grid is rebound after each change so
 * it reflects the list.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MaterialDesignThemes.Wpf;
using System.Windows.Interop;
using System.Windows.Threading;
using tasker;

namespace CalvaRex
{
    /// <summary>
    /// Interaction logic for ManageEmailAccounts.xaml
    /// </summary>
    public partial class ManageEmailAccounts : Window
    {
        /// <summary>
        /// A left press reaching this handler starts a window drag, so the window can be moved by
        /// its body.
        /// </summary>
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            DragMove();
        }
        UtilLibrary utils = new UtilLibrary();
        public ManageEmailAccounts()
        {
            InitializeComponent();
            WindowStartupLocation = WindowStartupLocation.Manual;
            this.Left = App.Current.MainWindow.Left + 40;
            this.Top = App.Current.MainWindow.Top + 80;

            // The grid shows the same EmailAccount objects MainWindow holds, so a row's Item is
            // the list entry itself.
            EmailAccountList.ItemsSource = MainWindow.userEmailAccounts;
        }
        private void addAccount(object sender, EventArgs e)
        {
            AddEmailAccount addEmail = new AddEmailAccount();
            addEmail.ShowDialog();
            EmailAccountList.ItemsSource = null;
            EmailAccountList.ItemsSource = MainWindow.userEmailAccounts;
        }

        private void editAccount(object sender, RoutedEventArgs e)
        {
            Visual visual = sender as Visual;
            // Walks up the visual tree from the clicked control until it meets its DataGridRow;
            // without one, the loop ends and nothing is saved.
            while (visual != null)
            {
                if (visual is DataGridRow)
                {
                    EmailAccount account = (EmailAccount)(visual as DataGridRow).Item;
                    AddEmailAccount addEmail = new AddEmailAccount();
                    addEmail.editAccount(account);
                    addEmail.addAccountButton.Content = "Update account";
                    addEmail.ShowDialog();
                    // Saves once the dialog has closed, even if it was dismissed unchanged.
                    utils.writeEmailConfigs(MainWindow.userEmailAccounts, MainWindow.appSettings);
                    break;
                }
                visual = VisualTreeHelper.GetParent(visual) as Visual;
            }
            EmailAccountList.ItemsSource = null;
            EmailAccountList.ItemsSource = MainWindow.userEmailAccounts;
        }

        private void removeAccount(object sender, RoutedEventArgs e)
        {
            Visual visual = sender as Visual;
            while (visual != null)
            {
                if (visual is DataGridRow)
                {
                    string username = ((EmailAccount)(visual as DataGridRow).Item).Username;
                    // Accounts are matched by Username, and the loop stops at the first match, so
                    // only one of several same-named accounts is removed per click.
                    for (int i = 0; i < MainWindow.userEmailAccounts.Count; i++)
                    {
                        if (MainWindow.userEmailAccounts[i].Username == username)
                        {
                            MainWindow.userEmailAccounts.RemoveAt(i);
                            break;
                        }
                    }
                    utils.writeEmailConfigs(MainWindow.userEmailAccounts, MainWindow.appSettings);
                    break;
                }
                visual = VisualTreeHelper.GetParent(visual) as Visual;
            }
            EmailAccountList.ItemsSource = null;
            EmailAccountList.ItemsSource = MainWindow.userEmailAccounts;
        }
        private void windowClose(object sender, RoutedEventArgs e)
        {
            // Closes without writing anything itself.
            Close();
        }

        private void saveChanges(object sender, RoutedEventArgs e)
        {
            utils.writeEmailConfigs(MainWindow.userEmailAccounts, MainWindow.appSettings);
            Close();
        }
    }
}
