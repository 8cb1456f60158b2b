/*
 * Lets the user pick one automation action from a searchable tree of grouped action names, fill in
 * its settings, and hand the result back through windowOut. Picking a tree entry runs
 * updateUIMethods, which swaps the form template shown in contentMethod and resets the Parameters
 * of the shared Method to that action's defaults. The handlers below then read and write numbered
 * slots of that same Parameters collection, usually taking the slot index from the control's Tag.
 * Editing a saved step goes through updateUIExistingMethods instead, which upgrades and copies the
 * step's parameters. Saving validates the step and closes the window, while the close button nulls
 * the result.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.IO;
using System.Drawing.Printing;
using Dragablz;
using MaterialDesignThemes.Wpf;
using Microsoft.Win32;
using CalvaRex;

namespace tasker
{
    public partial class AddAction : Window
    {
        /// <summary>
        /// Any left click that reaches the window and is not handled by a child control starts a
        /// window drag. The window can then be moved from any empty area, not only from a title
        /// bar.
        /// </summary>
        protected override void OnMouseLeftButtonDown(System.Windows.Input.MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            // DragMove only works while the left mouse button is held down. This override runs
            // exactly in that state, so the call is valid here.
            this.DragMove();
        }

        /// <summary>
        /// This is the Method being built or edited. It starts with five empty slots so the initial
        /// bindings and the first updateUIMethods call have slots to read. updateUIMethods later
        /// replaces its Parameters, updateUIExistingMethods replaces the whole object, and
        /// windowClose sets it to null.
        /// </summary>
        private Method newTaskMethod = new Method
        {
            Parameters = new ObservableCollection<string> { "", "", "", "", "" }
        };

        /// <summary>
        /// This is the shared helper for everything that is not pure UI: step validation, group
        /// icons, attachment descriptions, and Protect/Unprotect for password slots.
        /// </summary>
        private UtilLibrary utils = new UtilLibrary();

        /// <summary>
        /// Callers read this after the window closes. It returns the filled step after a successful
        /// addAction, or null after windowClose.
        /// </summary>
        public Method windowOut
        {
            get { return newTaskMethod; }
            // The setter only swaps the field and does not rebind contentMethod.
            // updateUIExistingMethods is the route that both replaces the step and points the form
            // at it.
            set { newTaskMethod = value; }
        }

        private List<MethodTriggerItem> items = new List<MethodTriggerItem>();

        /// <summary>
        /// These are the action groups shown in the tree, in display order. The constructor fills
        /// them by position, and the search handler rebuilds the tree from them on every keystroke.
        /// </summary>
        private List<MethodTriggerGroup> methodGroups = new List<MethodTriggerGroup>();

        /// <summary>
        /// Holds the lower-cased search text. An empty string means no filter, with every group
        /// shown and collapsed.
        /// </summary>
        private string _typeFilter = "";

        /// <summary>
        /// Builds the full action catalogue, fills the tree from it, and shows the default action's
        /// form. Application.Current.MainWindow must already exist, because the window is placed
        /// relative to it.
        /// </summary>
        public AddAction()
        {
            // Transitions are switched off before InitializeComponent, so templates swapped in
            // later appear at once without an animation.
            MaterialDesignThemes.Wpf.Transitions.TransitionAssist.SetDisableTransitions(this, true);
            InitializeComponent();
            this.WindowStartupLocation = System.Windows.WindowStartupLocation.Manual;
            // Manual startup location is required for Left and Top to be honoured. The window
            // opens 40 units right of and 80 units below the main window's top-left corner.
            this.Left = Application.Current.MainWindow.Left + 40;
            this.Top = Application.Current.MainWindow.Top + 80;

            // Each group is added and then filled through methodGroups[n]. The index must match
            // the group's position in the list, so inserting a group in the middle means
            // renumbering every later index.
            methodGroups.Add(new MethodTriggerGroup { Name = "File system operations", Elements = new List<string>()});
            methodGroups[0].Elements.Add("Copy / move / delete file");
            methodGroups[0].Elements.Add("Copy / move / delete folder");
            methodGroups[0].Elements.Add("Create folder");
            methodGroups[0].Elements.Add("Open folder");
            methodGroups[0].Elements.Add("Rename file");
            methodGroups[0].Elements.Add("Rename folder");

            methodGroups.Add(new MethodTriggerGroup { Name = "Emails", Elements = new List<string>() });
            methodGroups[1].Elements.Add("Save emails to drive");
            methodGroups[1].Elements.Add("Save email attachments to drive");
            methodGroups[1].Elements.Add("Send email with plain text");
            methodGroups[1].Elements.Add("Send email with files, images or database data");

            methodGroups.Add(new MethodTriggerGroup { Name = "Printing", Elements = new List<string>() });
            methodGroups[2].Elements.Add("Print a document");

            methodGroups.Add(new MethodTriggerGroup { Name = "Excel operations", Elements = new List<string>() });
            methodGroups[3].Elements.Add("Clear Excel data");
            methodGroups[3].Elements.Add("Convert Excel range to screenshot");
            methodGroups[3].Elements.Add("Copy-paste Excel data");
            methodGroups[3].Elements.Add("Open Excel workbook");
            methodGroups[3].Elements.Add("Print Excel data to PDF");
            methodGroups[3].Elements.Add("Recalculate Excel workbook");
            methodGroups[3].Elements.Add("Refresh Excel workbook");
            methodGroups[3].Elements.Add("Set Excel range value / formula");
            methodGroups[3].Elements.Add("Transfer Excel data to text file");
            methodGroups[3].Elements.Add("Transfer Excel data to Access");
            methodGroups[3].Elements.Add("Transfer text file data to Excel");

            methodGroups.Add(new MethodTriggerGroup { Name = "Access operations", Elements = new List<string>() });
            methodGroups[4].Elements.Add("Run Access query / SQL");
            methodGroups[4].Elements.Add("Transfer Access data to Excel file");
            methodGroups[4].Elements.Add("Transfer Access data to text file");
            // "Transfer Excel data to Access" is listed in this group and in the Excel group, so
            // both tree entries resolve to the same action in updateUIMethods.
            methodGroups[4].Elements.Add("Transfer Excel data to Access");

            methodGroups.Add(new MethodTriggerGroup { Name = "Word operations", Elements = new List<string>() });
            methodGroups[5].Elements.Add("Convert Word to PDF");
            methodGroups[5].Elements.Add("Open Word document");
            methodGroups[5].Elements.Add("Refresh Word links");
            methodGroups[5].Elements.Add("Replace Word text");
            methodGroups[5].Elements.Add("Transfer Excel range to Word");
            methodGroups[5].Elements.Add("Transfer Excel chart to Word");

            methodGroups.Add(new MethodTriggerGroup { Name = "Zip / unzip file", Elements = new List<string>() });
            methodGroups[6].Elements.Add("Zip file / folder");
            methodGroups[6].Elements.Add("Unzip file");

            methodGroups.Add(new MethodTriggerGroup { Name = "Run / stop a program", Elements = new List<string>() });
            methodGroups[7].Elements.Add("Run a program");
            methodGroups[7].Elements.Add("Stop a program");

            methodGroups.Add(new MethodTriggerGroup { Name = "Run Office VBA macro", Elements = new List<string>() });
            methodGroups[8].Elements.Add("Run Access macro");
            methodGroups[8].Elements.Add("Run Excel macro");
            methodGroups[8].Elements.Add("Run Word macro");

            methodGroups.Add(new MethodTriggerGroup { Name = "ODBC database operations", Elements = new List<string>() });
            methodGroups[9].Elements.Add("Run ODBC database SQL / stored procedure");
            methodGroups[9].Elements.Add("Transfer ODBC database data to Excel file");
            methodGroups[9].Elements.Add("Transfer ODBC database data to text file");

            methodGroups.Add(new MethodTriggerGroup { Name = "PDF operations", Elements = new List<string>() });
            methodGroups[10].Elements.Add("Delete pages from PDF");
            methodGroups[10].Elements.Add("Merge PDF files");
            methodGroups[10].Elements.Add("Split PDF file");

            methodGroups.Add(new MethodTriggerGroup { Name = "Web operations", Elements = new List<string>() });
            methodGroups[11].Elements.Add("Download file from website");
            methodGroups[11].Elements.Add("Open website");

            methodGroups.Add(new MethodTriggerGroup { Name = "FTP / SFTP operations", Elements = new List<string>() });
            methodGroups[12].Elements.Add("Download file with FTP");
            methodGroups[12].Elements.Add("Upload file with FTP");
            methodGroups[12].Elements.Add("Delete file with FTP");
            methodGroups[12].Elements.Add("Transfer file from FTP to FTP");
            methodGroups[12].Elements.Add("Download file with SFTP");
            methodGroups[12].Elements.Add("Upload file with SFTP");
            methodGroups[12].Elements.Add("Delete file with SFTP");
            methodGroups[12].Elements.Add("Transfer file from SFTP to SFTP");
            methodGroups[12].Elements.Add("Copy / move file with SFTP");

            methodGroups.Add(new MethodTriggerGroup { Name = "File encryption", Elements = new List<string>() });
            methodGroups[13].Elements.Add("Generate a PGP key");
            methodGroups[13].Elements.Add("Encrypt a file with PGP");
            methodGroups[13].Elements.Add("Decrypt a file with PGP");

            methodGroups.Add(new MethodTriggerGroup { Name = "Computer state changes", Elements = new List<string>() });
            methodGroups[14].Elements.Add("Lock computer");
            methodGroups[14].Elements.Add("Log off from computer");
            methodGroups[14].Elements.Add("Restart computer");
            methodGroups[14].Elements.Add("Shut down computer");

            methodGroups.Add(new MethodTriggerGroup { Name = "Scripts", Elements = new List<string>() });
            methodGroups[15].Elements.Add("Run a Javascript");
            methodGroups[15].Elements.Add("Run a Python script");
            methodGroups[15].Elements.Add("Run an R script");
            methodGroups[15].Elements.Add("Run a Powershell script");
            methodGroups[15].Elements.Add("Run a VB script");

            methodGroups.Add(new MethodTriggerGroup { Name = "Notifications", Elements = new List<string>() });
            methodGroups[16].Elements.Add("Display a message");

            methodGroups.Add(new MethodTriggerGroup { Name = "CalvaRex", Elements = new List<string>() });
            methodGroups[17].Elements.Add("Backup task configs");
            methodGroups[17].Elements.Add("Restore task configs");
            methodGroups[17].Elements.Add("Send email with status of active tasks");

            // "No action" is both a group and that group's only entry. Selecting the entry picks
            // the methodNoAction form, while selecting the group header only expands it.
            methodGroups.Add(new MethodTriggerGroup { Name = "No action", Elements = new List<string>() });
            methodGroups[18].Elements.Add("No action");

            // Group rows get an icon header from getTreeView, and action rows get the plain action
            // string as their header. updateUIMethods tells the two apart through this difference.
            for (int j = 0; j < methodGroups.Count; j++)
            {
                TreeViewItem item = getTreeView(methodGroups[j].Name);
                taskTreeView.Items.Add(item);

                for (int k = 0; k < methodGroups[j].Elements.Count; k++)
                {
                    // The Header is the exact action string. updateUIMethods compares
                    // Header.ToString() against literal names, so this text and the comparisons
                    // there must stay identical.
                    TreeViewItem subItem = new TreeViewItem { Header = methodGroups[j].Elements[k] };
                    item.Items.Add(subItem);
                }
            }

            // The form binds to this Method object. Later type changes replace its Parameters
            // collection in place and leave the object itself unchanged.
            contentMethod.Content = this.newTaskMethod;
            // No tree item is selected yet, so this falls back to "Copy / move / delete file". It
            // loads that form and its defaults and shows the type in actionType.
            updateUIMethods();
        }

        /// <summary>
        /// This is the save handler. It copies the shown type onto the step, marks it "Active", and
        /// closes only if utils.validateMethod accepts it. Otherwise a dialog appears in the
        /// "methodWindowHost" DialogHost and the window stays open with the entered values intact.
        /// It is async void because it is an event handler awaiting DialogHost.Show.
        /// </summary>
        public async void addAction(object sender, RoutedEventArgs e)
        {
            if (this.actionType.Content != null)
            {
                // The type comes from actionType, which updateUIMethods and
                // updateUIExistingMethods set, and not from the tree selection. Selecting a group
                // header therefore does not change the saved type.
                newTaskMethod.Type = actionType.Content.ToString();
                newTaskMethod.Status = "Active";
                // Type and Status are set before validation, so a rejected save still leaves them
                // on newTaskMethod. A later save overwrites them.
                if (!utils.validateMethod(newTaskMethod))
                {
                    await DialogHost.Show(new DialogContent { Header = "Action fields incomplete", Subheader = "Please fill out all fields of the selected action" }, "methodWindowHost");
                    return;
                }
                // Closing with newTaskMethod still set is how the caller tells a save from a
                // cancel. windowClose nulls it before closing.
                this.Close();
            }
            else
            {
                // This shows the same message when actionType has no content, for example if no
                // action type has been shown yet.
                await DialogHost.Show(new DialogContent { Header = "Action fields incomplete", Subheader = "Please fill out all fields of the selected action" }, "methodWindowHost");
                return;
            }
        }

        /// <summary>
        /// Opens the account manager modally. The email combo fills from
        /// MainWindow.userEmailAccounts in fillEmailAccounts, so new accounts appear when that
        /// handler runs again.
        /// </summary>
        private void addEmailAccount(object sender, EventArgs e)
        {
            ManageEmailAccounts manageEmailAccounts = new ManageEmailAccounts();
            manageEmailAccounts.ShowDialog();
        }

        private void addFTPAccount(object sender, EventArgs e)
        {
            ManageFTPConnections manageFTPConnections = new ManageFTPConnections();
            manageFTPConnections.ShowDialog();
        }

        private void addODBCAccount(object sender, EventArgs e)
        {
            ManageODBCConnections manageODBCConnections = new ManageODBCConnections();
            manageODBCConnections.ShowDialog();
        }

        /// <summary>
        /// Opens the attachment editor modally and appends its result to slot 6. Slot 6 holds every
        /// attachment as one string, with entries separated by '§' and the fields of each entry
        /// separated by '¢'. An empty windowOut means nothing was added.
        /// </summary>
        private void addEmailAttachment(object sender, EventArgs e)
        {
            AddAttachment addAttachmentWindow = new AddAttachment();
            addAttachmentWindow.ShowDialog();
            var result = addAttachmentWindow.windowOut;
            if (result != "")
            {
                // A '§' is always put before the new entry. Starting from an empty slot 6, the
                // slot becomes "§" followed by the entry. Starting from "A", it becomes "A§B".
                newTaskMethod.Parameters[6] = newTaskMethod.Parameters[6] + "§" + result;
            }
        }

        /// <summary>
        /// Walks up the visual tree from the clicked button to its DataGridRow. It then rebuilds
        /// slot 6 without every entry whose description, computed by
        /// utils.getAttachmentDescription, equals the row's string item. If no DataGridRow is
        /// found, nothing changes.
        /// </summary>
        private void deleteSelectedAttachment(object sender, RoutedEventArgs e)
        {
            Visual reference = sender as Visual;
            // The loop ends when GetParent returns null at the root, or through the return once a
            // row is handled.
            while (reference != null)
            {
                if (reference is DataGridRow)
                {
                    string selected = (string)(reference as DataGridRow).Item;
                    // Splitting on '§' gives one element per stored entry. A leading separator
                    // yields an empty first element.
                    string[] attachmentEntries = newTaskMethod.Parameters[6].Split('§');
                    string parameter6 = "";
                    for (int j = 0; j < attachmentEntries.Length; j++)
                    {
                        if (utils.getAttachmentDescription(attachmentEntries[j]) != selected)
                        {
                            // Separators go only between kept entries. Keeping "A" and "C" out of
                            // "A§B§C" gives "A§C", with no leading or trailing '§'.
                            if (parameter6 == "")
                            {
                                parameter6 += attachmentEntries[j];
                            }
                            else
                            {
                                parameter6 = parameter6 + "§" + attachmentEntries[j];
                            }
                        }
                    }
                    // If two entries share the same description, deleting one row removes both,
                    // because the loop keeps only the entries that do not match.
                    newTaskMethod.Parameters[6] = parameter6;
                    return;
                }
                reference = VisualTreeHelper.GetParent(reference) as Visual;
            }
        }

        /// <summary>
        /// Finds the clicked row the same way as deleteSelectedAttachment. It splits the first
        /// entry whose description matches into its '¢' fields, prefills AddAttachment from them,
        /// and then puts the edited result back in place of the old entry text.
        /// </summary>
        private void editSelectedAttachment(object sender, RoutedEventArgs e)
        {
            Visual reference = sender as Visual;
            while (reference != null)
            {
                if (reference is DataGridRow)
                {
                    string selected = (string)(reference as DataGridRow).Item;
                    string[] attachmentEntries = newTaskMethod.Parameters[6].Split('§');
                    // The one-element default keeps attachmentInputs[0] readable when no entry
                    // matches. None of the branches below applies in that case, so the editor
                    // opens unfilled.
                    string[] attachmentInputs = new string[] { "" };
                    string currentAttachmentString = "";
                    for (int j = 0; j < attachmentEntries.Length; j++)
                    {
                        if (utils.getAttachmentDescription(attachmentEntries[j]) == selected)
                        {
                            attachmentInputs = attachmentEntries[j].Split('¢');
                            currentAttachmentString = attachmentEntries[j];
                            break;
                        }
                    }

                    AddAttachment addAttachmentWindow = new AddAttachment();

                    // Field layouts by kind: "File" is kind and path; "Image" is kind, path and
                    // tag; "Database data" is kind, ODBC connection name, SQL and table tag.
                    // Reading index 2 or 3 assumes the entry has those fields.
                    if (attachmentInputs[0] == "File")
                    {
                        addAttachmentWindow.rbFile.IsChecked = true;
                        addAttachmentWindow.filePathFile.Text = attachmentInputs[1];
                    }
                    else if (attachmentInputs[0] == "Image")
                    {
                        addAttachmentWindow.rbImage.IsChecked = true;
                        addAttachmentWindow.filePathImage.Text = attachmentInputs[1];
                        addAttachmentWindow.imageTag.Text = attachmentInputs[2];
                    }
                    else if (attachmentInputs[0] == "Database data")
                    {
                        // The stored connection is matched by Name against the editor's ODBC list.
                        // If no connection has that name, the selection is left as the editor set
                        // it.
                        addAttachmentWindow.rbDatabase.IsChecked = true;
                        for (int j = 0; j < addAttachmentWindow.dataSourceODBC.Items.Count; j++)
                        {
                            if ((addAttachmentWindow.dataSourceODBC.Items[j] as ODBCConnection).Name == attachmentInputs[1])
                            {
                                addAttachmentWindow.dataSourceODBC.SelectedIndex = j;
                            }
                        }
                        addAttachmentWindow.dataSourceODBCSQL.Text = attachmentInputs[2];
                        addAttachmentWindow.tableTag.Text = attachmentInputs[3];
                    }

                    addAttachmentWindow.ShowDialog();
                    var result = addAttachmentWindow.windowOut;
                    if (result != "")
                    {
                        // String.Replace swaps every occurrence of the old entry's text in slot 6
                        // for the edited entry. A cancelled edit, where windowOut is empty, leaves
                        // slot 6 unchanged.
                        newTaskMethod.Parameters[6] = newTaskMethod.Parameters[6].Replace(currentAttachmentString, result);
                    }
                    return;
                }
                reference = VisualTreeHelper.GetParent(reference) as Visual;
            }
        }

        /// <summary>
        /// Binds the combo to the global email account list and selects the account whose Username
        /// equals slot 0. When slot 0 is empty, the first account is selected. When slot 0 is set
        /// but matches no account, the selection is left unchanged.
        /// </summary>
        private void fillEmailAccounts(object sender, EventArgs e)
        {
            ComboBox cb = (ComboBox)sender;
            cb.ItemsSource = MainWindow.userEmailAccounts;
            cb.Items.Refresh();
            // A non-empty slot 0 means the step already names an account, typically one loaded
            // through updateUIExistingMethods.
            if (newTaskMethod.Parameters[0] != "")
            {
                for (int j = 0; j < MainWindow.userEmailAccounts.Count; j++)
                {
                    if (MainWindow.userEmailAccounts[j].Username == newTaskMethod.Parameters[0])
                    {
                        cb.SelectedIndex = j;
                        return;
                    }
                }
            }
            else
            {
                // With no saved account, the first account becomes the default. The combo's
                // SelectedIndex is 0 here whether or not any accounts exist.
                cb.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Shows only the connections whose Type equals this combo's Tag, so one handler serves
        /// differently tagged combos. It then preselects the connection whose Host matches slot 0.
        /// </summary>
        private void fillFTPAccounts(object sender, EventArgs e)
        {
            ComboBox cb = (ComboBox)sender;
            List<FTPConnection> ftpConnections = new List<FTPConnection>();
            for (int j = 0; j < MainWindow.userFTPAccounts.Count; j++)
            {
                // Each combo gets a fresh filtered list. Indexes in the filtered list differ from
                // indexes in MainWindow.userFTPAccounts, which is why the match loop below walks
                // the filtered list.
                if (MainWindow.userFTPAccounts[j].Type == cb.Tag.ToString())
                {
                    ftpConnections.Add(MainWindow.userFTPAccounts[j]);
                }
            }
            cb.ItemsSource = ftpConnections;
            cb.Items.Refresh();
            if (newTaskMethod.Parameters[0] != "")
            {
                for (int j = 0; j < ftpConnections.Count; j++)
                {
                    // Matching uses Host alone. With two filtered connections on the same host,
                    // the first one in the list is selected.
                    if (ftpConnections[j].Host == newTaskMethod.Parameters[0])
                    {
                        cb.SelectedIndex = j;
                        return;
                    }
                }
            }
            else
            {
                cb.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Shows the name of the printer that a default PrinterSettings instance reports, followed
        /// by " (system default)". This display label is the only thing it changes.
        /// </summary>
        private void fillPrinters(object sender, EventArgs e)
        {
            Label lbl = (Label)sender;
            // A new PrinterSettings object starts out targeting the system default printer, so
            // PrinterName is the current default at load time.
            PrinterSettings ps = new PrinterSettings();
            lbl.Content = ps.PrinterName + " (system default)";
        }

        /// <summary>
        /// Unlike the handlers that cut the first five characters, this reads the whole Tag as the
        /// slot number. A Tag of "3" syncs the combo with Parameters[3], comparing each item's
        /// ToString() with the stored text.
        /// </summary>
        private void fillExcelSheet(object sender, EventArgs e)
        {
            ComboBox cb = (ComboBox)sender;
            // int.Parse throws if the Tag is not purely numeric, so these combos must carry a bare
            // number.
            int index = int.Parse(cb.Tag.ToString());
            if (newTaskMethod.Parameters[index] != "")
            {
                for (int j = 0; j < cb.Items.Count; j++)
                {
                    if (cb.Items[j].ToString() == newTaskMethod.Parameters[index])
                    {
                        cb.SelectedIndex = j;
                        return;
                    }
                }
            }
            else
            {
                cb.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Same pattern as fillEmailAccounts, using the ODBC connection list and matching slot 0
        /// against each connection's Name.
        /// </summary>
        private void fillODBCConnections(object sender, EventArgs e)
        {
            ComboBox cb = (ComboBox)sender;
            cb.ItemsSource = MainWindow.userODBCAccounts;
            cb.Items.Refresh();
            if (newTaskMethod.Parameters[0] != "")
            {
                for (int j = 0; j < MainWindow.userODBCAccounts.Count; j++)
                {
                    if (MainWindow.userODBCAccounts[j].Name == newTaskMethod.Parameters[0])
                    {
                        cb.SelectedIndex = j;
                        return;
                    }
                }
            }
            else
            {
                cb.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Offers a fixed list of cipher names and selects the one stored in the tagged slot. An
        /// empty slot defaults to the third entry.
        /// </summary>
        private void fillEncryptionAlgos(object sender, EventArgs e)
        {
            ComboBox cb = (ComboBox)sender;
            // The first five characters of the Tag are dropped and the rest is parsed as the slot
            // index. A Tag whose text from the sixth character on is "4" targets Parameters[4].
            int index = int.Parse(cb.Tag.ToString().Substring(5));
            List<string> algos = new List<string>();
            algos.Add("AES128");
            algos.Add("AES192");
            algos.Add("AES256");
            algos.Add("Blowfish");
            algos.Add("Cast5");
            algos.Add("Des");
            algos.Add("Camellia128");
            algos.Add("Camellia192");
            algos.Add("Camellia256");
            algos.Add("Idea");
            algos.Add("Safer");
            algos.Add("TripleDes");
            algos.Add("Twofish");
            cb.ItemsSource = algos;
            cb.Items.Refresh();
            if (newTaskMethod.Parameters[index] != "")
            {
                for (int j = 0; j < algos.Count; j++)
                {
                    if (algos[j] == newTaskMethod.Parameters[index])
                    {
                        cb.SelectedIndex = j;
                        return;
                    }
                }
            }
            else
            {
                // Index 2 is "AES256", the default for a step with no saved choice.
                cb.SelectedIndex = 2;
            }
        }

        /// <summary>
        /// Builds a group row: an icon from utils.getIconMethods(text), parsed as WPF path markup,
        /// next to the group name. The header is a StackPanel and not a string, which is how
        /// updateUIMethods knows a group row was clicked.
        /// </summary>
        private TreeViewItem getTreeView(string text)
        {
            TreeViewItem item = new TreeViewItem();
            StackPanel stackPanel = new StackPanel();
            stackPanel.Orientation = Orientation.Horizontal;
            Viewbox viewbox = new Viewbox();
            // The path is drawn on a 24 by 24 canvas, and the Viewbox scales it to 16 high to line
            // up with the 16-high label.
            viewbox.Height = 16;

            Canvas canvas = new Canvas();
            canvas.Width = 24;
            canvas.Height = 24;
            canvas.Margin = new Thickness(0, 0, 5, 0);
            canvas.VerticalAlignment = VerticalAlignment.Center;

            System.Windows.Shapes.Path path = new System.Windows.Shapes.Path();
            // Geometry.Parse throws on text that is not valid path markup, so every group name
            // here needs a matching icon string.
            path.Data = Geometry.Parse(utils.getIconMethods(text));
            path.Fill = new SolidColorBrush(Color.FromRgb(108, 108, 108));

            canvas.Children.Add(path);
            viewbox.Child = canvas;

            Label lbl = new Label();
            lbl.Content = text;
            lbl.VerticalContentAlignment = System.Windows.VerticalAlignment.Center;
            lbl.Height = 16;
            lbl.Margin = new Thickness(0, 0, 0, 0);
            lbl.Padding = new Thickness(0, 0, 0, 0);

            stackPanel.Children.Add(viewbox);
            stackPanel.Children.Add(lbl);

            // Header.ToString() on this row returns the StackPanel's type name, which matches no
            // action name in updateUIMethods.
            item.Header = stackPanel;
            return item;
        }

        /// <summary>
        /// Every tree selection change re-runs updateUIMethods. Values typed into the current form
        /// are discarded whenever a different action is chosen.
        /// </summary>
        private void itemClicked(object sender, EventArgs e)
        {
            updateUIMethods();
        }

        /// <summary>
        /// Opens a file picker for the slot named by the button's Tag, with the same five-character
        /// cut as the other handlers. It writes the chosen path into that slot. The filter depends
        /// on the button's Name, and unknown names keep "All files".
        /// </summary>
        public void openFileDialogButton(object sender, RoutedEventArgs e)
        {
            Button button = (Button)sender;
            // The index is parsed before the dialog opens, so a badly formed Tag throws before
            // anything is shown.
            int index = int.Parse(button.Tag.ToString().Substring(5));
            Microsoft.Win32.OpenFileDialog openFileDialog = new Microsoft.Win32.OpenFileDialog();
            openFileDialog.Multiselect = false;
            openFileDialog.Filter = "All files (*.*)|*.*";
            openFileDialog.CheckFileExists = false;
            openFileDialog.CheckPathExists = false;
            openFileDialog.ValidateNames = false;
            // Turning off the existence, path and name checks lets the user type a file that does
            // not exist yet. The placeholder text prompts them to do so.
            openFileDialog.FileName = "(Enter filename)";

            // Each filter string alternates description and pattern, separated by '|'. The first
            // pair is shown by default, and "All files" is always offered as the second pair.
            if (button.Name == "openFileButtonMethodOffice")
            {
                openFileDialog.Filter = "Excel/Access/Word files|*.xls*;*.accdb;*.mdb;*.doc*|All files (*.*)|*.*";
            }
            else if (button.Name == "openFileDialogButtonProgram")
            {
                openFileDialog.Filter = "Executable files|*.exe*;*.bat|All files (*.*)|*.*";
            }
            else if (button.Name == "openFileButtonZipUnzip")
            {
                openFileDialog.Filter = "Archive files|*.zip*|All files (*.*)|*.*";
            }
            else if (button.Name == "openFileDialogButtonExcel" || button.Name == "openFileDialogButtonExcel1")
            {
                openFileDialog.Filter = "Excel files|*.xls*|All files (*.*)|*.*";
            }
            else if (button.Name == "openFileButtonAccess")
            {
                openFileDialog.Filter = "Access database|*.accdb;*.mdb|All files (*.*)|*.*";
            }
            else if (button.Name == "openFileButtonText")
            {
                openFileDialog.Filter = "Text files|*.txt;*.csv|All files (*.*)|*.*";
            }
            else if (button.Name == "openFileDialogButtonPDF" || button.Name == "openFileDialogButtonPDF1" || button.Name == "openFileDialogButtonPDF2")
            {
                openFileDialog.Filter = "PDF files|*.pdf|All files (*.*)|*.*";
            }
            else if (button.Name == "openFileDialogButtonWord")
            {
                openFileDialog.Filter = "Word files|*.doc*|All files (*.*)|*.*";
            }
            else if (button.Name == "openFileDialogButtonVB")
            {
                openFileDialog.Filter = "VB.NET scripts|*.vb*|All files (*.*)|*.*";
            }
            else if (button.Name == "openFileDialogButtonImage")
            {
                openFileDialog.Filter = "Images |*.jpg*;*.bmp;*.png|All files (*.*)|*.*";
            }
            else if (button.Name == "openFileDialogButtonPowershell")
            {
                openFileDialog.Filter = "Powershell scripts |*.ps*|All files (*.*)|*.*";
            }
            else if (button.Name == "openFileDialogButtonJavascript")
            {
                openFileDialog.Filter = "Javascript files |*.js*|All files (*.*)|*.*";
            }
            else if (button.Name == "openFileDialogButtonPGPKey" || button.Name == "openFileDialogButtonPGPKey1")
            {
                openFileDialog.Filter = "PGP key files |*.asc|All files (*.*)|*.*";
            }
            else if (button.Name == "openFileDialogButtonPGPFile")
            {
                openFileDialog.Filter = "PGP key files |*.pgp|All files (*.*)|*.*";
            }
            if (openFileDialog.ShowDialog() == true)
            {
                // Removing the placeholder handles acceptance without typing a name. A returned
                // "C:\data\(Enter filename)" is stored as "C:\data\". A typed name is stored as
                // the full path.
                newTaskMethod.Parameters[index] = openFileDialog.FileName.Replace("(Enter filename)", "");
            }
        }

        /// <summary>
        /// Uses an OpenFileDialog as a folder picker. The placeholder name lets the user accept
        /// while inside a folder, and the result is stored in the Tag-indexed slot.
        /// </summary>
        public void openFolderDialogButton(object sender, RoutedEventArgs e)
        {
            Button button = (Button)sender;
            int index = int.Parse(button.Tag.ToString().Substring(5));
            Microsoft.Win32.OpenFileDialog openFolderDialog = new Microsoft.Win32.OpenFileDialog();
            openFolderDialog.Multiselect = false;
            openFolderDialog.Filter = "All files (*.*)|*.*";
            openFolderDialog.CheckFileExists = false;
            openFolderDialog.CheckPathExists = false;
            openFolderDialog.ValidateNames = false;
            openFolderDialog.FileName = "(Enter folder name)";
            // A cancelled dialog leaves the slot unchanged. An accepted "C:\data\(Enter folder
            // name)" becomes "C:\data\" before the file check below.
            if (openFolderDialog.ShowDialog() == true)
            {
                string selectedFolder = openFolderDialog.FileName.Replace("(Enter folder name)", "");
                // If a file was picked instead, its containing directory is stored. A typed
                // folder name that does not exist yet is stored as it is.
                if (!File.Exists(selectedFolder))
                {
                    newTaskMethod.Parameters[index] = selectedFolder;
                }
                else
                {
                    newTaskMethod.Parameters[index] = System.IO.Path.GetDirectoryName(selectedFolder);
                }
            }
        }

        /// <summary>
        /// Rebuilds the whole tree from methodGroups on every text change, keeping each action that
        /// contains the lower-cased text. Groups with no surviving action are left out. For
        /// example, "pdf" keeps the three PDF actions plus "Print Excel data to PDF" and "Convert
        /// Word to PDF".
        /// </summary>
        private void previewMethodSearchTextAdd(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Both sides are lower-cased, so the match ignores case. Only action names are tested,
            // not group names.
            _typeFilter = methodFilter.Text.ToLower();
            taskTreeView.Items.Clear();
            for (int j = 0; j < methodGroups.Count; j++)
            {
                TreeViewItem item = getTreeView(methodGroups[j].Name);
                bool itemAdded = false;

                if (_typeFilter != "")
                {
                    // While a filter is active, groups open so the matches are visible. Clearing
                    // the text restores the collapsed tree.
                    item.IsExpanded = true;
                }
                else
                {
                    item.IsExpanded = false;
                }
                for (int k = 0; k < methodGroups[j].Elements.Count; k++)
                {
                    // Contains with an empty filter is always true, so clearing the box restores
                    // every action.
                    if (methodGroups[j].Elements[k].ToLower().Contains(_typeFilter))
                    {
                        TreeViewItem subItem = new TreeViewItem { Header = methodGroups[j].Elements[k] };
                        item.Items.Add(subItem);
                        itemAdded = true;
                    }
                }
                // Adding a group only when it has a match keeps empty headers out of the filtered
                // tree.
                if (itemAdded)
                {
                    taskTreeView.Items.Add(item);
                }
            }
            // The hint is cleared while text is present and restored when the box is emptied
            // again.
            if (_typeFilter != "")
            {
                HintAssist.SetHint((TextBox)sender, "");
            }
            else
            {
                HintAssist.SetHint((TextBox)sender, "Search actions...");
            }
            e.Handled = true;
        }

        /// <summary>
        /// Each keystroke stores the protected form of the password in the Tag-indexed slot. The
        /// step therefore never holds the typed text itself, only what utils.Protect returns.
        /// </summary>
        private void pwBoxChanged(object sender, RoutedEventArgs e)
        {
            PasswordBox pwBox = (PasswordBox) sender;
            int index = int.Parse(pwBox.Tag.ToString().Substring(5));
            newTaskMethod.Parameters[index] = utils.Protect(pwBox.Password);
        }

        /// <summary>
        /// When the box is created, the stored value is turned back into the password through
        /// utils.Unprotect. An empty slot leaves the box blank, and no Unprotect call is made.
        /// </summary>
        private void pwBoxInit(object sender, EventArgs e)
        {
            PasswordBox pwBox = (PasswordBox)sender;
            int index = int.Parse(pwBox.Tag.ToString().Substring(5));
            if (newTaskMethod.Parameters[index] != "")
            {
                pwBox.Password = utils.Unprotect(newTaskMethod.Parameters[index]);
            }
        }

        /// <summary>
        /// Maps the selected tree action to its form template and a fresh default Parameters list,
        /// replacing whatever the previous form held. Slot order and count differ per action, and
        /// the template's bindings depend on them. A group header matches no branch and is only
        /// expanded.
        /// </summary>
        private void updateUIMethods()
        {
            string type = "";
            if (taskTreeView.SelectedItem != null)
            {
                // Action rows have string headers that equal their names. Group rows return a
                // StackPanel type name and end up in the final else branch.
                type = (taskTreeView.SelectedItem as TreeViewItem).Header.ToString();
            }
            else
            {
                // The null case only arises before the user has selected anything, as in the
                // constructor's call.
                type = "Copy / move / delete file";
            }
            bool match = true;
            // The macro actions share the methodOffice form and five empty slots. "Run Outlook
            // macro" is handled here as well.
            if (type == "Run Excel macro")
            {
                contentMethod.ContentTemplate = this.FindResource("methodOffice") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "", "" };
            }
            else if (type == "Run Access macro")
            {
                contentMethod.ContentTemplate = this.FindResource("methodOffice") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "", "" };
            }
            else if (type == "Run Word macro")
            {
                contentMethod.ContentTemplate = this.FindResource("methodOffice") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "", "" };
            }
            else if (type == "Run Outlook macro")
            {
                contentMethod.ContentTemplate = this.FindResource("methodOffice") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "", "" };
            }
            else if (type == "Save email attachments to drive")
            {
                contentMethod.ContentTemplate = this.FindResource("methodEmailAttachments") as DataTemplate;
                // Slots 5 and 6 start as "5" and "minutes". Slot 7 is "False" here and "True" for
                // "Save emails to drive", and it is the only difference between the two, which
                // share one template.
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "", "", "5", "minutes", "False", "", "" };
            }
            else if (type == "Save emails to drive")
            {
                contentMethod.ContentTemplate = this.FindResource("methodEmailAttachments") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "", "", "5", "minutes", "True", "", "" };
            }
            else if (type == "Send email with status of active tasks")
            {
                contentMethod.ContentTemplate = this.FindResource("methodEmailTaskStatus") as DataTemplate;
                // Slot 4 starts as a spreadsheet-style formula text and slot 7 as "true". This
                // branch must come before the "Send email" Contains test below, which would
                // otherwise catch this type as well.
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "",
                    "=\"Status of CalvaRex tasks \" & TEXT(NOW(),\"yyyy-mm-dd hh:mm\")", "", "", "true", "", "" };
            }
            else if (type.Contains("Send email"))
            {
                contentMethod.ContentTemplate = this.FindResource("methodEmail") as DataTemplate;
                // Both "Send email with plain text" and "Send email with files, images or database
                // data" reach this branch through Contains, sharing the methodEmail form and ten
                // slots. Slot 6 is where the attachment handlers keep the '§'-joined list.
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "", "", "", "", "False", "", "" };
            }
            else if (type == "Copy / move / delete file")
            {
                contentMethod.ContentTemplate = this.FindResource("methodFileTransfer") as DataTemplate;
                // Slot 0 starts as "Copy" and slot 3 as "true".
                newTaskMethod.Parameters = new ObservableCollection<string> { "Copy", "", "", "true", "" };
            }
            else if (type == "Copy / move / delete folder")
            {
                contentMethod.ContentTemplate = this.FindResource("methodFolderTransfer") as DataTemplate;
                // Slot 4 defaults to "Include". updateUIExistingMethods writes the same value when
                // it upgrades older folder steps with an empty slot 4.
                newTaskMethod.Parameters = new ObservableCollection<string> { "Copy", "", "", "true", "Include" };
            }
            else if (type == "Rename file")
            {
                contentMethod.ContentTemplate = this.FindResource("methodFileRename") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "true", "", "" };
            }
            else if (type == "Rename folder")
            {
                contentMethod.ContentTemplate = this.FindResource("methodFolderRename") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "true", "", "" };
            }
            else if (type == "Create folder")
            {
                contentMethod.ContentTemplate = this.FindResource("methodFolderCreate") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "true", "" };
            }
            else if (type == "Open folder")
            {
                contentMethod.ContentTemplate = this.FindResource("methodFolderOpen") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "", "" };
            }
            else if (type == "No action")
            {
                contentMethod.ContentTemplate = this.FindResource("methodNoAction") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "", "" };
            }
            else if (type == "Run a program")
            {
                contentMethod.ContentTemplate = this.FindResource("methodRunProgram") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "", "" };
            }
            else if (type == "Stop a program")
            {
                contentMethod.ContentTemplate = this.FindResource("methodStopProgram") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "", "" };
            }
            else if (type == "Unzip file")
            {
                contentMethod.ContentTemplate = this.FindResource("methodUnzip") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "", "" };
            }
            else if (type == "Zip file / folder")
            {
                contentMethod.ContentTemplate = this.FindResource("methodZip") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "", "" };
            }
            else if (type == "Copy-paste Excel data")
            {
                contentMethod.ContentTemplate = this.FindResource("methodExcelToExcelTransfer") as DataTemplate;
                // This action has nine slots, ending with "Copy", "All" and "false".
                // updateUIExistingMethods adds the ninth "false" to steps saved with fewer slots.
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "", "", "", "Copy", "All", "false" };
            }
            else if (type == "Transfer Excel data to text file")
            {
                contentMethod.ContentTemplate = this.FindResource("methodExcelToTextTransfer") as DataTemplate;
                // "Transfer Excel data to text file" and "Transfer text file data to Excel" both
                // start with six slots, with "true" in slot 5.
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "", "", "true" };
            }
            else if (type == "Transfer Excel data to Access")
            {
                contentMethod.ContentTemplate = this.FindResource("methodExcelTransferAccess") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "", "", "" };
            }
            else if (type == "Transfer text file data to Excel")
            {
                contentMethod.ContentTemplate = this.FindResource("methodTextToExcelTransfer") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "", "", "true" };
            }
            else if (type == "Refresh Excel workbook")
            {
                contentMethod.ContentTemplate = this.FindResource("methodExcelRefresh") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "", "", "" };
            }
            else if (type == "Recalculate Excel workbook")
            {
                contentMethod.ContentTemplate = this.FindResource("methodExcelRecalculate") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "", "", "" };
            }
            else if (type == "Open Excel workbook")
            {
                // "Open Excel workbook" shares the workbook-only template with "Recalculate Excel
                // workbook", here and in updateUIExistingMethods.
                contentMethod.ContentTemplate = this.FindResource("methodExcelRecalculate") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "", "", "" };
            }
            else if (type == "Print Excel data to PDF")
            {
                contentMethod.ContentTemplate = this.FindResource("methodExcelToPDF") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "", "true", "" };
            }
            else if (type == "Clear Excel data")
            {
                contentMethod.ContentTemplate = this.FindResource("methodExcelClear") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "All", "", "" };
            }
            else if (type == "Run Access query / SQL")
            {
                contentMethod.ContentTemplate = this.FindResource("methodRunAccessQuery") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "", "", "" };
            }
            else if (type == "Transfer Access data to Excel file")
            {
                contentMethod.ContentTemplate = this.FindResource("methodAccessTransferExcel") as DataTemplate;
                // The Access and ODBC transfer actions in this block use nine slots with "true" in
                // slots 7 and 8.
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "", "", "", "", "true", "true" };
            }
            else if (type == "Transfer Access data to text file")
            {
                contentMethod.ContentTemplate = this.FindResource("methodAccessTransferText") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "", "", "", "", "true", "true" };
            }
            else if (type == "Run ODBC database SQL / stored procedure")
            {
                contentMethod.ContentTemplate = this.FindResource("methodRunODBCQuery") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "", "", "" };
            }
            else if (type == "Transfer ODBC database data to Excel file")
            {
                contentMethod.ContentTemplate = this.FindResource("methodODBCTransferExcel") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "", "", "", "", "true", "true" };
            }
            else if (type == "Transfer ODBC database data to text file")
            {
                contentMethod.ContentTemplate = this.FindResource("methodODBCTransferText") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "", "", "", "", "true", "true" };
            }
            else if (type == "Lock computer")
            {
                contentMethod.ContentTemplate = this.FindResource("methodComputerLock") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "", "" };
            }
            else if (type == "Log off from computer")
            {
                contentMethod.ContentTemplate = this.FindResource("methodComputerLogOff") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "", "" };
            }
            else if (type == "Restart computer")
            {
                contentMethod.ContentTemplate = this.FindResource("methodComputerRestart") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "", "" };
            }
            else if (type == "Shut down computer")
            {
                contentMethod.ContentTemplate = this.FindResource("methodComputerShutdown") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "", "" };
            }
            else if (type == "Run a VB script")
            {
                contentMethod.ContentTemplate = this.FindResource("methodRunVB") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "", "true" };
            }
            else if (type == "Run an R script")
            {
                contentMethod.ContentTemplate = this.FindResource("methodRunR") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "", "" };
            }
            else if (type == "Run a Python script")
            {
                contentMethod.ContentTemplate = this.FindResource("methodRunPython") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "", "" };
            }
            else if (type == "Merge PDF files")
            {
                contentMethod.ContentTemplate = this.FindResource("methodPDFMerge") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "true", "" };
            }
            else if (type == "Delete pages from PDF")
            {
                contentMethod.ContentTemplate = this.FindResource("methodPDFPageDelete") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "", "" };
            }
            else if (type == "Split PDF file")
            {
                contentMethod.ContentTemplate = this.FindResource("methodPDFSplit") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "", "true" };
            }
            else if (type == "Download file from website")
            {
                contentMethod.ContentTemplate = this.FindResource("methodHTTPDownload") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "", "true" };
            }
            else if (type == "Download file with FTP")
            {
                contentMethod.ContentTemplate = this.FindResource("methodFTPDownload") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "true", "", "" };
            }
            else if (type == "Delete file with FTP")
            {
                contentMethod.ContentTemplate = this.FindResource("methodFTPDelete") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "", "", "" };
            }
            else if (type == "Upload file with FTP")
            {
                contentMethod.ContentTemplate = this.FindResource("methodFTPUpload") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "true", "", "" };
            }
            else if (type == "Transfer file from FTP to FTP")
            {
                contentMethod.ContentTemplate = this.FindResource("methodFTPTransfer") as DataTemplate;
                // Slot 6 of the FTP-to-FTP transfer starts as the user's temp folder, taken from
                // Path.GetTempPath. The SFTP transfer below uses the same layout.
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "", "false", "true",
                    System.IO.Path.GetTempPath(), "", "" };
            }
            else if (type == "Transfer Excel range to Word")
            {
                contentMethod.ContentTemplate = this.FindResource("methodExcelRangeToWord") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "", "", "" };
            }
            else if (type == "Transfer Excel chart to Word")
            {
                contentMethod.ContentTemplate = this.FindResource("methodExcelChartToWord") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "", "", "" };
            }
            else if (type == "Convert Word to PDF")
            {
                contentMethod.ContentTemplate = this.FindResource("methodWordToPDF") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "true", "", "", "" };
            }
            else if (type == "Refresh Word links")
            {
                contentMethod.ContentTemplate = this.FindResource("methodWordRefresh") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "", "", "" };
            }
            else if (type == "Open Word document")
            {
                // "Open Word document" shares the methodWordRefresh form with "Refresh Word
                // links", both with six empty slots.
                contentMethod.ContentTemplate = this.FindResource("methodWordRefresh") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "", "", "" };
            }
            else if (type == "Replace Word text")
            {
                contentMethod.ContentTemplate = this.FindResource("methodWordReplace") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "", "", "" };
            }
            else if (type == "Open website")
            {
                contentMethod.ContentTemplate = this.FindResource("methodHTTPOpen") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "", "true" };
            }
            else if (type == "Convert Excel range to screenshot")
            {
                contentMethod.ContentTemplate = this.FindResource("methodExcelRangeToImage") as DataTemplate;
                // Slots 4 and 5 of the range screenshot action start as "true" and "false".
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "", "true", "false" };
            }
            else if (type == "Display a message")
            {
                contentMethod.ContentTemplate = this.FindResource("methodMessage") as DataTemplate;
                // "Display a message" starts with "false" in slot 1.
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "false", "", "", "", "" };
            }
            else if (type == "Set Excel range value / formula")
            {
                contentMethod.ContentTemplate = this.FindResource("methodExcelSet") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "", "", "" };
            }
            else if (type == "Run a Powershell script")
            {
                contentMethod.ContentTemplate = this.FindResource("methodRunPowershell") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "", "", "" };
            }
            else if (type == "Run a Javascript")
            {
                contentMethod.ContentTemplate = this.FindResource("methodRunJavascript") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "", "", "" };
            }
            else if (type == "Backup task configs")
            {
                contentMethod.ContentTemplate = this.FindResource("methodConfigsBackup") as DataTemplate;
                // Backup starts with "Copy" in slot 0 and a formula-style folder path in slot 2
                // that builds a date-stamped name. Restore below uses the same slot 2 text with
                // slot 0 empty.
                newTaskMethod.Parameters = new ObservableCollection<string> { "Copy",
                    "", "=\"C:\\Users\\Public\\CalvaRex\\ConfigBackup_\" & TEXT(TODAY(),\"yyyymmdd\")", "true", "", "" };
            }
            else if (type == "Restore task configs")
            {
                contentMethod.ContentTemplate = this.FindResource("methodConfigsRestore") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "",
                    "", "=\"C:\\Users\\Public\\CalvaRex\\ConfigBackup_\" & TEXT(TODAY(),\"yyyymmdd\")", "true", "", "" };
            }
            else if (type == "Print a document")
            {
                contentMethod.ContentTemplate = this.FindResource("methodPrintDocument") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "", "" };
            }
            else if (type == "Upload file with SFTP")
            {
                contentMethod.ContentTemplate = this.FindResource("methodSFTPUpload") as DataTemplate;
                // The SFTP actions use seven slots. Upload, download and copy/move start with
                // "true" in slot 3, and copy/move also starts with "false" in slot 4.
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "true", "", "", "" };
            }
            else if (type == "Download file with SFTP")
            {
                contentMethod.ContentTemplate = this.FindResource("methodSFTPDownload") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "true", "", "", "" };
            }
            else if (type == "Delete file with SFTP")
            {
                contentMethod.ContentTemplate = this.FindResource("methodSFTPDelete") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "", "", "", "" };
            }
            else if (type == "Transfer file from SFTP to SFTP")
            {
                contentMethod.ContentTemplate = this.FindResource("methodSFTPTransfer") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "", "false", "true",
                    System.IO.Path.GetTempPath(), "", "" };
            }
            else if (type == "Copy / move file with SFTP")
            {
                contentMethod.ContentTemplate = this.FindResource("methodSFTPCopyMove") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "true", "false", "", "" };
            }
            else if (type == "Generate a PGP key")
            {
                contentMethod.ContentTemplate = this.FindResource("methodPGPKey") as DataTemplate;
                // PGP key generation starts with "false" in slot 2. Encryption below starts with
                // "true" in slot 3.
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "false", "", "", "", "" };
            }
            else if (type == "Encrypt a file with PGP")
            {
                contentMethod.ContentTemplate = this.FindResource("methodPGPEncrypt") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "true", "", "", "" };
            }
            else if (type == "Decrypt a file with PGP")
            {
                contentMethod.ContentTemplate = this.FindResource("methodPGPDecrypt") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "", "", "", "" };
            }
            else
            {
                // Reached for group headers and for any action name that has no branch above. The
                // form, the parameters and actionType all keep their previous values.
                match = false;
            }
            // Only a recognised action updates actionType, which addAction later reads as the
            // saved type. A non-matching selection instead expands the clicked tree item.
            if (match)
            {
                actionType.Content = type;
            }
            else
            {
                (taskTreeView.SelectedItem as TreeViewItem).IsExpanded = true;
            }
        }

        /// <summary>
        /// Loads a saved step for editing. It pads older parameter lists to the current layout,
        /// copies the parameters into a new Method bound to the form, and picks the template by
        /// type. The padding changes inputMethod's own collection, while later edits go to the copy
        /// only.
        /// </summary>
        public void updateUIExistingMethods(Method inputMethod)
        {
            // A "Copy-paste Excel data" step with fewer than nine slots gains one "false" entry,
            // so an eight-slot step reaches the nine slots that updateUIMethods creates.
            if (inputMethod.Type == "Copy-paste Excel data" && inputMethod.Parameters.Count < 9)
            {
                inputMethod.Parameters.Add("false");
            }
            // Folder steps saved with five parameters gain a sixth empty slot; an empty slot 4
            // gets "Include", and a slot 4 the user chose is kept.
            if (inputMethod.Type == "Copy / move / delete folder" && inputMethod.Parameters.Count < 6)
            {
                if (inputMethod.Parameters[4] == "")
                {
                    inputMethod.Parameters[4] = "Include";
                }
                inputMethod.Parameters.Add("");
            }

            // The copy carries only Type and Parameters. addAction sets Status again when the edit
            // is saved.
            Method newMethod = new Method
            {
                Parameters = new ObservableCollection<string>(),
                Type = inputMethod.Type
            };
            // A new collection means edits in this window change newMethod and leave inputMethod's
            // collection alone until the caller takes windowOut.
            for (int j = 0; j < inputMethod.Parameters.Count; j++)
            {
                newMethod.Parameters.Add((string)inputMethod.Parameters[j].Clone());
            }

            // Setting actionType here lets addAction save the loaded type even though no tree item
            // is selected.
            actionType.Content = inputMethod.Type;
            // Contains("macro") covers every macro action with one test, where updateUIMethods
            // needs one branch per name. A type that matches no branch keeps the currently shown
            // template.
            if (inputMethod.Type.Contains("macro"))
            {
                contentMethod.ContentTemplate = this.FindResource("methodOffice") as DataTemplate;
            }
            else if (inputMethod.Type == "Save email attachments to drive")
            {
                contentMethod.ContentTemplate = this.FindResource("methodEmailAttachments") as DataTemplate;
            }
            else if (inputMethod.Type == "Save emails to drive")
            {
                contentMethod.ContentTemplate = this.FindResource("methodEmailAttachments") as DataTemplate;
            }
            else if (inputMethod.Type == "Send email with status of active tasks")
            {
                contentMethod.ContentTemplate = this.FindResource("methodEmailTaskStatus") as DataTemplate;
            }
            else if (inputMethod.Type.Contains("Send email"))
            {
                // As in updateUIMethods, the task-status check comes first so that this Contains
                // test only catches the other "Send email" actions.
                contentMethod.ContentTemplate = this.FindResource("methodEmail") as DataTemplate;
            }
            else if (inputMethod.Type == "Copy / move / delete file")
            {
                contentMethod.ContentTemplate = this.FindResource("methodFileTransfer") as DataTemplate;
            }
            else if (inputMethod.Type == "Copy / move / delete folder")
            {
                contentMethod.ContentTemplate = this.FindResource("methodFolderTransfer") as DataTemplate;
            }
            else if (inputMethod.Type == "Create folder")
            {
                contentMethod.ContentTemplate = this.FindResource("methodFolderCreate") as DataTemplate;
            }
            else if (inputMethod.Type == "Open folder")
            {
                contentMethod.ContentTemplate = this.FindResource("methodFolderOpen") as DataTemplate;
            }
            else if (inputMethod.Type == "Rename file")
            {
                contentMethod.ContentTemplate = this.FindResource("methodFileRename") as DataTemplate;
            }
            else if (inputMethod.Type == "Rename folder")
            {
                contentMethod.ContentTemplate = this.FindResource("methodFolderRename") as DataTemplate;
            }
            else if (inputMethod.Type == "No action")
            {
                contentMethod.ContentTemplate = this.FindResource("methodNoAction") as DataTemplate;
            }
            else if (inputMethod.Type == "Copy-paste Excel data")
            {
                contentMethod.ContentTemplate = this.FindResource("methodExcelToExcelTransfer") as DataTemplate;
            }
            else if (inputMethod.Type == "Transfer Excel data to text file")
            {
                contentMethod.ContentTemplate = this.FindResource("methodExcelToTextTransfer") as DataTemplate;
            }
            else if (inputMethod.Type == "Transfer Excel data to Access")
            {
                contentMethod.ContentTemplate = this.FindResource("methodExcelTransferAccess") as DataTemplate;
            }
            else if (inputMethod.Type == "Transfer text file data to Excel")
            {
                contentMethod.ContentTemplate = this.FindResource("methodTextToExcelTransfer") as DataTemplate;
            }
            else if (inputMethod.Type == "Clear Excel data")
            {
                contentMethod.ContentTemplate = this.FindResource("methodExcelClear") as DataTemplate;
            }
            else if (inputMethod.Type == "Open Excel workbook")
            {
                contentMethod.ContentTemplate = this.FindResource("methodExcelRecalculate") as DataTemplate;
            }
            else if (inputMethod.Type == "Refresh Excel workbook")
            {
                contentMethod.ContentTemplate = this.FindResource("methodExcelRefresh") as DataTemplate;
            }
            else if (inputMethod.Type == "Recalculate Excel workbook")
            {
                contentMethod.ContentTemplate = this.FindResource("methodExcelRecalculate") as DataTemplate;
            }
            else if (inputMethod.Type == "Print Excel data to PDF")
            {
                contentMethod.ContentTemplate = this.FindResource("methodExcelToPDF") as DataTemplate;
            }
            else if (inputMethod.Type == "Transfer Access data to Excel file")
            {
                contentMethod.ContentTemplate = this.FindResource("methodAccessTransferExcel") as DataTemplate;
            }
            else if (inputMethod.Type == "Transfer Access data to text file")
            {
                contentMethod.ContentTemplate = this.FindResource("methodAccessTransferText") as DataTemplate;
            }
            else if (inputMethod.Type == "Run Access query / SQL")
            {
                contentMethod.ContentTemplate = this.FindResource("methodRunAccessQuery") as DataTemplate;
            }
            else if (inputMethod.Type == "Log off from computer")
            {
                contentMethod.ContentTemplate = this.FindResource("methodComputerLogOff") as DataTemplate;
            }
            else if (inputMethod.Type == "Lock computer")
            {
                contentMethod.ContentTemplate = this.FindResource("methodComputerLock") as DataTemplate;
            }
            else if (inputMethod.Type == "Restart computer")
            {
                contentMethod.ContentTemplate = this.FindResource("methodComputerRestart") as DataTemplate;
            }
            else if (inputMethod.Type == "Shut down computer")
            {
                contentMethod.ContentTemplate = this.FindResource("methodComputerShutdown") as DataTemplate;
            }
            else if (inputMethod.Type == "Run a program")
            {
                contentMethod.ContentTemplate = this.FindResource("methodRunProgram") as DataTemplate;
            }
            else if (inputMethod.Type == "Stop a program")
            {
                contentMethod.ContentTemplate = this.FindResource("methodStopProgram") as DataTemplate;
            }
            else if (inputMethod.Type == "Run a Python script")
            {
                contentMethod.ContentTemplate = this.FindResource("methodRunPython") as DataTemplate;
            }
            else if (inputMethod.Type == "Run a VB script")
            {
                contentMethod.ContentTemplate = this.FindResource("methodRunVB") as DataTemplate;
            }
            else if (inputMethod.Type == "Run an R script")
            {
                contentMethod.ContentTemplate = this.FindResource("methodRunR") as DataTemplate;
            }
            else if (inputMethod.Type == "Open website")
            {
                contentMethod.ContentTemplate = this.FindResource("methodHTTPOpen") as DataTemplate;
            }
            else if (inputMethod.Type == "Download file from website")
            {
                contentMethod.ContentTemplate = this.FindResource("methodHTTPDownload") as DataTemplate;
            }
            else if (inputMethod.Type == "Download file with FTP")
            {
                contentMethod.ContentTemplate = this.FindResource("methodFTPDownload") as DataTemplate;
            }
            else if (inputMethod.Type == "Delete file with FTP")
            {
                contentMethod.ContentTemplate = this.FindResource("methodFTPDelete") as DataTemplate;
            }
            else if (inputMethod.Type == "Upload file with FTP")
            {
                contentMethod.ContentTemplate = this.FindResource("methodFTPUpload") as DataTemplate;
            }
            else if (inputMethod.Type == "Transfer file from FTP to FTP")
            {
                contentMethod.ContentTemplate = this.FindResource("methodFTPTransfer") as DataTemplate;
            }
            else if (inputMethod.Type == "Transfer Excel range to Word")
            {
                contentMethod.ContentTemplate = this.FindResource("methodExcelRangeToWord") as DataTemplate;
            }
            else if (inputMethod.Type == "Transfer Excel chart to Word")
            {
                contentMethod.ContentTemplate = this.FindResource("methodExcelChartToWord") as DataTemplate;
            }
            else if (inputMethod.Type == "Convert Word to PDF")
            {
                contentMethod.ContentTemplate = this.FindResource("methodWordToPDF") as DataTemplate;
            }
            else if (inputMethod.Type == "Open Word document")
            {
                contentMethod.ContentTemplate = this.FindResource("methodWordRefresh") as DataTemplate;
            }
            else if (inputMethod.Type == "Refresh Word links")
            {
                contentMethod.ContentTemplate = this.FindResource("methodWordRefresh") as DataTemplate;
            }
            else if (inputMethod.Type == "Replace Word text")
            {
                contentMethod.ContentTemplate = this.FindResource("methodWordReplace") as DataTemplate;
            }
            else if (inputMethod.Type == "Convert Excel range to screenshot")
            {
                contentMethod.ContentTemplate = this.FindResource("methodExcelRangeToImage") as DataTemplate;
            }
            else if (inputMethod.Type == "Zip file / folder")
            {
                contentMethod.ContentTemplate = this.FindResource("methodZip") as DataTemplate;
            }
            else if (inputMethod.Type == "Unzip file")
            {
                contentMethod.ContentTemplate = this.FindResource("methodUnzip") as DataTemplate;
            }
            else if (inputMethod.Type == "Merge PDF files")
            {
                contentMethod.ContentTemplate = this.FindResource("methodPDFMerge") as DataTemplate;
            }
            else if (inputMethod.Type == "Split PDF file")
            {
                contentMethod.ContentTemplate = this.FindResource("methodPDFSplit") as DataTemplate;
            }
            else if (inputMethod.Type == "Delete pages from PDF")
            {
                contentMethod.ContentTemplate = this.FindResource("methodPDFPageDelete") as DataTemplate;
            }
            else if (inputMethod.Type == "Run ODBC database SQL / stored procedure")
            {
                contentMethod.ContentTemplate = this.FindResource("methodRunODBCQuery") as DataTemplate;
            }
            else if (inputMethod.Type == "Transfer ODBC database data to Excel file")
            {
                contentMethod.ContentTemplate = this.FindResource("methodODBCTransferExcel") as DataTemplate;
            }
            else if (inputMethod.Type == "Transfer ODBC database data to text file")
            {
                contentMethod.ContentTemplate = this.FindResource("methodODBCTransferText") as DataTemplate;
            }
            else if (inputMethod.Type == "Display a message")
            {
                contentMethod.ContentTemplate = this.FindResource("methodMessage") as DataTemplate;
            }
            else if (inputMethod.Type == "Set Excel range value / formula")
            {
                contentMethod.ContentTemplate = this.FindResource("methodExcelSet") as DataTemplate;
            }
            else if (inputMethod.Type == "Backup task configs")
            {
                contentMethod.ContentTemplate = this.FindResource("methodConfigsBackup") as DataTemplate;
            }
            else if (inputMethod.Type == "Restore task configs")
            {
                contentMethod.ContentTemplate = this.FindResource("methodConfigsRestore") as DataTemplate;
            }
            else if (inputMethod.Type == "Run a Powershell script")
            {
                contentMethod.ContentTemplate = this.FindResource("methodRunPowershell") as DataTemplate;
            }
            else if (inputMethod.Type == "Run a Javascript")
            {
                contentMethod.ContentTemplate = this.FindResource("methodRunJavascript") as DataTemplate;
            }
            else if (inputMethod.Type == "Print a document")
            {
                contentMethod.ContentTemplate = this.FindResource("methodPrintDocument") as DataTemplate;
            }
            else if (inputMethod.Type == "Upload file with SFTP")
            {
                contentMethod.ContentTemplate = this.FindResource("methodSFTPUpload") as DataTemplate;
            }
            else if (inputMethod.Type == "Download file with SFTP")
            {
                contentMethod.ContentTemplate = this.FindResource("methodSFTPDownload") as DataTemplate;
            }
            else if (inputMethod.Type == "Delete file with SFTP")
            {
                contentMethod.ContentTemplate = this.FindResource("methodSFTPDelete") as DataTemplate;
            }
            else if (inputMethod.Type == "Transfer file from SFTP to SFTP")
            {
                contentMethod.ContentTemplate = this.FindResource("methodSFTPTransfer") as DataTemplate;
            }
            else if (inputMethod.Type == "Copy / move file with SFTP")
            {
                contentMethod.ContentTemplate = this.FindResource("methodSFTPCopyMove") as DataTemplate;
            }
            else if (inputMethod.Type == "Generate a PGP key")
            {
                contentMethod.ContentTemplate = this.FindResource("methodPGPKey") as DataTemplate;
            }
            else if (inputMethod.Type == "Encrypt a file with PGP")
            {
                contentMethod.ContentTemplate = this.FindResource("methodPGPEncrypt") as DataTemplate;
            }
            else if (inputMethod.Type == "Decrypt a file with PGP")
            {
                contentMethod.ContentTemplate = this.FindResource("methodPGPDecrypt") as DataTemplate;
            }

            // The template is chosen first and the content swapped last, so the new form binds
            // straight to the copied parameters.
            this.newTaskMethod = newMethod;
            contentMethod.Content = this.newTaskMethod;
        }

        /// <summary>
        /// This is the cancel path. Nulling the step before closing makes windowOut return null,
        /// which is how a caller tells cancellation from a saved step.
        /// </summary>
        private void windowClose(object sender, RoutedEventArgs e)
        {
            this.newTaskMethod = null;
            this.Close();
        }
    }
}
