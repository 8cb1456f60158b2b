/*
 * Dialog window where the user picks an action type from a grouped, searchable tree, fills in that
 * action's fields and hands back a Method through windowOut. The constructor builds the group
 * catalogue and tree, then shows the file-copy action. Choosing a tree item runs updateUIMethods,
 * which swaps the data template in contentMethod and resets Parameters to that type's defaults;
 * updateUIExistingMethods loads a saved action instead. The fill, file-dialog and password
 * handlers read and write Parameters by index, often parsed from the sender's Tag. A global mouse
 * and keyboard hook records a macro string into Parameters[0], and addMethod validates before
 * closing.
 */
using MaterialDesignThemes.Wpf;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using Microsoft.Win32;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Gma.System.MouseKeyHook;
using System.Drawing.Printing;
using tasker;

namespace CalvaRex
{
    /// <summary>
    /// Interaction logic for AddMethod.xaml
    /// </summary>
    public partial class AddMethod : Window
    {
        /// <summary>
        /// Any left press that reaches the window and is not handled by a child control starts
        /// DragMove, so the dialog can be dragged by its background. The base handler runs first so
        /// normal processing of the press happens before the drag loop begins.
        /// </summary>
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            DragMove();
        }
        /// <summary>
        /// A recording still running when the window closes releases its global hook.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            // The flag, not the field, is checked because globalHook is null until the first
            // recording starts. It also stays set to a disposed hook after a recording stops, and
            // the cleared flag keeps it from being disposed a second time.
            if (macroRecording)
            {
                globalHook.Dispose();
                macroRecording = false;
            }
            base.OnClosed(e);
        }
        /// <summary>
        /// Result of the dialog: the Method whose fields the handlers here write into. It starts
        /// with five empty parameters so handlers that index 0 to 4 work before any type is chosen.
        /// updateUIMethods replaces its Parameters collection and updateUIExistingMethods replaces
        /// the whole object. windowClose sets it to null, so a caller reading it after a cancel
        /// gets null.
        /// </summary>
        public Method windowOut
        {
            get { return newTaskMethod; }
            set { newTaskMethod = value; }
        }

        //declare local variables/objects
        private Method newTaskMethod = new Method { Parameters = new ObservableCollection<string> { "", "", "", "", "" } };
        /// <summary>
        /// True between the first and the second press of the record button. It is set together
        /// with the hook subscriptions and cleared right after Dispose, so both
        /// recordMouseKeyboardMovement and OnClosed use it to decide which branch to take.
        /// </summary>
        private bool macroRecording = false;
        /// <summary>
        /// The recording hook of this dialog; it exists only while a recording runs.
        /// </summary>
        private IKeyboardMouseEvents globalHook;
        /// <summary>
        /// Set when a modifier key (Control, Alt/Menu, Shift or Windows, left or right) goes down
        /// and cleared when one goes up. While set, later key presses are appended to the open
        /// entry with "++" and mouse moves are not recorded.
        /// </summary>
        private bool keySequenceInProgress = false;
        /// <summary>
        /// Set between a drag start and a drag finish; while it is set hookMouseClick writes no
        /// click entries.
        /// </summary>
        private bool mouseDragInProgress = false;
        /// <summary>
        /// Helper used here for action validation, tree icon geometry, attachment descriptions, and
        /// Protect/Unprotect of password fields.
        /// </summary>
        private UtilLibrary utils = new UtilLibrary();
        private List<MethodTriggerItem> items = new List<MethodTriggerItem>();
        /// <summary>
        /// Catalogue of action groups, filled once in the constructor and reused by
        /// previewMethodSearchTextAdd each time the tree is rebuilt. The element strings are also
        /// the Type keys that updateUIMethods and updateUIExistingMethods match, so renaming one
        /// here needs the matching branch in both methods renamed too.
        /// </summary>
        private List<MethodTriggerGroup> methodGroups = new List<MethodTriggerGroup>();
        /// <summary>
        /// Lower-cased text of the search box; empty means no filter.
        /// </summary>
        private string _typeFilter = "";
        /// <summary>
        /// Macro buffer. Each entry is elapsed milliseconds, '×', a payload, then '÷'. Payloads are
        /// a key name, "X|Y" for a move, mlc or mrc for clicks, mldc or mrdc for double clicks,
        /// mlds and mldf for drag start and finish, or "mw" plus the wheel delta. A key chord forms
        /// one entry, such as "1200×LControlKey++C÷".
        /// </summary>
        private string recordedEvents = "";
        /// <summary>
        /// Started when a recording begins, then stopped and reset when it ends, so every time
        /// stamp in recordedEvents counts milliseconds from the start of that recording.
        /// </summary>
        private Stopwatch stopwatch = new Stopwatch();

        public AddMethod()
        {
            //initialize component
            MaterialDesignThemes.Wpf.Transitions.TransitionAssist.SetDisableTransitions(this, true);
            // InitializeComponent must run before taskTreeView, contentMethod and actionType are
            // used below; they are created from the XAML.
            InitializeComponent();
            //load methods treeview
            {
                // With manual placement the dialog opens 40 units right of and 80 below the main
                // window's top-left corner. This reads Application.Current.MainWindow, so a main
                // window must exist when the dialog is built.
                this.WindowStartupLocation = System.Windows.WindowStartupLocation.Manual;
                this.Left = System.Windows.Application.Current.MainWindow.Left + 40;
                this.Top = System.Windows.Application.Current.MainWindow.Top + 80;

                //create trigger methods groups to go into main tasktreeview
                {
                    //file system operations
                    {
                        // Each group is reached by index straight after it is added, so the
                        // indices 0 to 19 must follow the order of the Add calls. Inserting a
                        // group in between means renumbering every block after it.
                        methodGroups.Add(new MethodTriggerGroup { Name = "File system operations", Elements = new List<string>() });
                        methodGroups[0].Elements.Add("Copy / move / delete file");
                        methodGroups[0].Elements.Add("Copy / move / delete folder");
                        methodGroups[0].Elements.Add("Create folder");
                        methodGroups[0].Elements.Add("Open folder");
                        methodGroups[0].Elements.Add("Rename file");
                        methodGroups[0].Elements.Add("Rename folder");
                    }
                    //emails
                    {
                        methodGroups.Add(new MethodTriggerGroup { Name = "Emails", Elements = new List<string>() });
                        methodGroups[1].Elements.Add("Save emails to drive");
                        methodGroups[1].Elements.Add("Save email attachments to drive");
                        methodGroups[1].Elements.Add("Send email with plain text");
                        methodGroups[1].Elements.Add("Send email with files, images or database data");
                    }
                    //printing
                    {
                        methodGroups.Add(new MethodTriggerGroup { Name = "Printing", Elements = new List<string>() });
                        methodGroups[2].Elements.Add("Print a document");
                    }
                    //excel
                    {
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
                    }
                    //access
                    {
                        methodGroups.Add(new MethodTriggerGroup { Name = "Access operations", Elements = new List<string>() });
                        methodGroups[4].Elements.Add("Run Access query / SQL");
                        methodGroups[4].Elements.Add("Transfer Access data to Excel file");
                        methodGroups[4].Elements.Add("Transfer Access data to text file");
                        // This entry also appears in the Excel group. Both tree items carry the
                        // same text, so they select the same action type, and a search for it
                        // shows it under both groups.
                        methodGroups[4].Elements.Add("Transfer Excel data to Access");
                    }
                    //word
                    {
                        methodGroups.Add(new MethodTriggerGroup { Name = "Word operations", Elements = new List<string>() });
                        methodGroups[5].Elements.Add("Convert Word to PDF");
                        methodGroups[5].Elements.Add("Open Word document");
                        methodGroups[5].Elements.Add("Refresh Word links");
                        methodGroups[5].Elements.Add("Replace Word text");
                        methodGroups[5].Elements.Add("Transfer Excel range to Word");
                        methodGroups[5].Elements.Add("Transfer Excel chart to Word");
                    }
                    //zip / unzip
                    {
                        methodGroups.Add(new MethodTriggerGroup { Name = "Zip / unzip file", Elements = new List<string>() });
                        methodGroups[6].Elements.Add("Zip file / folder");
                        methodGroups[6].Elements.Add("Unzip file");
                    }
                    //programs
                    {
                        methodGroups.Add(new MethodTriggerGroup { Name = "Run / stop a program", Elements = new List<string>() });
                        methodGroups[7].Elements.Add("Run a program");
                        methodGroups[7].Elements.Add("Stop a program");
                    }
                    //office macros
                    {
                        methodGroups.Add(new MethodTriggerGroup { Name = "Run Office VBA macro", Elements = new List<string>() });
                        methodGroups[8].Elements.Add("Run Access macro");
                        methodGroups[8].Elements.Add("Run Excel macro");
                        methodGroups[8].Elements.Add("Run Word macro");
                    }
                    //odbc database
                    {
                        methodGroups.Add(new MethodTriggerGroup { Name = "ODBC database operations", Elements = new List<string>() });
                        methodGroups[9].Elements.Add("Run ODBC database SQL / stored procedure");
                        methodGroups[9].Elements.Add("Transfer ODBC database data to Excel file");
                        methodGroups[9].Elements.Add("Transfer ODBC database data to text file");
                    }
                    //pdf
                    {
                        methodGroups.Add(new MethodTriggerGroup { Name = "PDF operations", Elements = new List<string>() });
                        methodGroups[10].Elements.Add("Convert images to PDF");
                        methodGroups[10].Elements.Add("Delete pages from PDF");
                        methodGroups[10].Elements.Add("Merge PDF files");
                        methodGroups[10].Elements.Add("Split PDF file");
                    }
                    //websites / http
                    {
                        methodGroups.Add(new MethodTriggerGroup { Name = "Web operations", Elements = new List<string>() });
                        methodGroups[11].Elements.Add("Download file from website");
                        methodGroups[11].Elements.Add("Open website");
                    }
                    //ftp / sftp
                    {
                        methodGroups.Add(new MethodTriggerGroup { Name = "FTP / SFTP operations", Elements = new List<string>() });
                        methodGroups[12].Elements.Add("Download file with FTP");
                        methodGroups[12].Elements.Add("Download folder with FTP");
                        methodGroups[12].Elements.Add("Upload file with FTP");
                        methodGroups[12].Elements.Add("Upload folder with FTP");
                        methodGroups[12].Elements.Add("Delete file with FTP");
                        methodGroups[12].Elements.Add("Transfer file from FTP to FTP");
                        methodGroups[12].Elements.Add("Download file with SFTP");
                        methodGroups[12].Elements.Add("Upload file with SFTP");
                        methodGroups[12].Elements.Add("Delete file with SFTP");
                        methodGroups[12].Elements.Add("Transfer file from SFTP to SFTP");
                        methodGroups[12].Elements.Add("Copy / move file with SFTP");
                    }
                    //pgp
                    {
                        methodGroups.Add(new MethodTriggerGroup { Name = "File encryption", Elements = new List<string>() });
                        methodGroups[13].Elements.Add("Generate a PGP key");
                        methodGroups[13].Elements.Add("Encrypt a file with PGP");
                        methodGroups[13].Elements.Add("Decrypt a file with PGP");
                    }
                    //mouse macros
                    {
                        methodGroups.Add(new MethodTriggerGroup { Name = "Keyboard and mouse macros", Elements = new List<string>() });
                        // updateUIMethods gives this type seven empty parameters, and a finished
                        // recording from recordMouseKeyboardMovement is written to index 0.
                        methodGroups[14].Elements.Add("Playback / record mouse and keyboard");
                    }
                    //computer state changes
                    {
                        methodGroups.Add(new MethodTriggerGroup { Name = "Computer state changes", Elements = new List<string>() });
                        methodGroups[15].Elements.Add("Lock computer");
                        methodGroups[15].Elements.Add("Log off from computer");
                        methodGroups[15].Elements.Add("Restart computer");
                        methodGroups[15].Elements.Add("Shut down computer");
                    }
                    //scripts
                    {
                        methodGroups.Add(new MethodTriggerGroup { Name = "Scripts", Elements = new List<string>() });
                        methodGroups[16].Elements.Add("Run a Javascript");
                        methodGroups[16].Elements.Add("Run a Python script");
                        methodGroups[16].Elements.Add("Run an R script");
                        methodGroups[16].Elements.Add("Run a Powershell script");
                        methodGroups[16].Elements.Add("Run a VB script");
                    }
                    //notifications
                    {
                        methodGroups.Add(new MethodTriggerGroup { Name = "Notifications", Elements = new List<string>() });
                        methodGroups[17].Elements.Add("Display a message");
                    }
                    //calvaRex
                    {
                        methodGroups.Add(new MethodTriggerGroup { Name = "CalvaRex", Elements = new List<string>() });
                        methodGroups[18].Elements.Add("Backup task configs");
                        methodGroups[18].Elements.Add("Restore task configs");
                        methodGroups[18].Elements.Add("Send email with status of active tasks");
                    }
                    //dummy
                    {
                        // "No action" is both a group name and an element name. The group node's
                        // header is a StackPanel, so only the element item matches a branch in
                        // updateUIMethods.
                        methodGroups.Add(new MethodTriggerGroup { Name = "No action", Elements = new List<string>() });
                        methodGroups[19].Elements.Add("No action");
                        methodGroups[19].Elements.Add("Move the mouse");
                    }
                }

                //add new trigger item as a treeview for each trigger method type
                {
                    // Group nodes get an icon header from getTreeView, while action nodes get
                    // their plain text as Header. updateUIMethods relies on this, because only a
                    // string header gives back the action name through ToString.
                    for (int i = 0; i < methodGroups.Count; i++)
                    {
                        TreeViewItem groupItem = getTreeView(methodGroups[i].Name);
                        this.taskTreeView.Items.Add(groupItem);

                        for (int j = 0; j < methodGroups[i].Elements.Count; j++)
                        {
                            TreeViewItem actionItem = new TreeViewItem { Header = methodGroups[i].Elements[j] };
                            groupItem.Items.Add(actionItem);
                        }
                    }
                }

                //set default actiontype as file transfer view
                contentMethod.Content = newTaskMethod;
                // With nothing selected yet, updateUIMethods falls back to "Copy / move / delete
                // file", so the dialog opens on that template with its default parameters.
                // contentMethod.Content was set just before, so the template shows newTaskMethod.
                updateUIMethods();
            }

        }


        //all add buttons and fillers for fields
        public async void addMethod(object sender, RoutedEventArgs e)
        {
            //only add trigger if all fields are prope
            if (actionType.Content != null)
            {
                // Name and Type are copied in only when the action is submitted. Type is the text
                // that updateUIMethods or updateUIExistingMethods last put into actionType.
                newTaskMethod.Name = actionName.Text;
                newTaskMethod.Type = actionType.Content.ToString();
                // An edited action keeps "Inactive" when it was switched off.
                newTaskMethod.Status = newTaskMethod.Status == "Inactive" ? "Inactive" : "Active";
                // validateMethod decides, according to the type, whether the parameters are
                // complete. On failure the message shows in the DialogHost named methodWindowHost,
                // and the return keeps the window open so the user can correct the fields.
                if (!(utils.validateMethod(newTaskMethod)))
                {
                    DialogContent dialog = new DialogContent { Header = "Action fields incomplete", Subheader = "Please fill out all fields of the selected action" };
                    await DialogHost.Show(dialog, "methodWindowHost");
                    return;
                }
                // Closing with newTaskMethod still set is how an accepted action reaches the
                // caller through windowOut; windowClose is the other way out, and it clears the
                // field first.
                this.Close();
            }
            else
            {
                // Reached when actionType has no content. The same message is shown and the window
                // stays open.
                DialogContent dialog = new DialogContent { Header = "Action fields incomplete", Subheader = "Please fill out all fields of the selected action" };
                await DialogHost.Show(dialog, "methodWindowHost");
            }
        }
        private void addEmailAccount(object sender, EventArgs e)
        {
            // Opens the account manager modally. fillEmailAccounts reads
            // MainWindow.userEmailAccounts each time it runs, so accounts added here show up the
            // next time it fills a box.
            ManageEmailAccounts window = new ManageEmailAccounts();
            window.ShowDialog();
        }
        private void addFTPAccount(object sender, EventArgs e)
        {
            // Opens the connection manager modally. fillFTPAccounts filters
            // MainWindow.userFTPAccounts each time it runs.
            ManageFTPConnections window = new ManageFTPConnections();
            window.ShowDialog();
        }
        private void addODBCAccount(object sender, EventArgs e)
        {
            // Opens the ODBC connection manager modally. fillODBCConnections reads
            // MainWindow.userODBCAccounts each time it runs.
            ManageODBCConnections window = new ManageODBCConnections();
            window.ShowDialog();
        }
        private void addEmailAttachment(object sender, EventArgs e)
        {
            // AddAttachment returns one encoded attachment through windowOut, or an empty string
            // when nothing was added.
            AddAttachment window = new AddAttachment();
            window.ShowDialog();
            string output = window.windowOut;
            // A non-empty result is appended to Parameters[6] after a '§' separator. Starting from
            // an empty value this gives "§entry", whose split has an empty first part. Email types
            // get ten parameter slots from updateUIMethods, so index 6 exists for them.
            if (output != "")
            {
                this.newTaskMethod.Parameters[6] = this.newTaskMethod.Parameters[6] + "§" + output;
            }
        }
        private void deleteSelectedAttachment(object sender, RoutedEventArgs e)
        {
            // Walks up the visual tree from the clicked button to the DataGridRow that holds it.
            // The row's Item is the attachment's description string, not the encoded entry, so
            // entries are matched through utils.getAttachmentDescription.
            DependencyObject parent = sender as DependencyObject;
            while (parent != null)
            {
                if (parent is DataGridRow)
                {
                    string itemString = (string)((DataGridRow)parent).Item;
                    // Parameters[6] is rebuilt from every entry whose description differs from the
                    // clicked row, so all entries sharing that description are removed together.
                    // The first kept part is written without a separator. Example: "A§B§C" with
                    // B's description clicked keeps A and C and gives "A§C".
                    string[] words = this.newTaskMethod.Parameters[6].Split('§');
                    string newParameters6 = "";
                    for (int i = 0; i < words.Length; i++)
                    {
                        if (utils.getAttachmentDescription(words[i]) != itemString)
                        {
                            if (newParameters6 == "")
                            {
                                newParameters6 = newParameters6 + words[i];
                            }
                            else
                            {
                                newParameters6 = newParameters6 + "§" + words[i];
                            }
                        }
                    }
                    this.newTaskMethod.Parameters[6] = newParameters6;
                    // Only the first DataGridRow found is handled; break stops the walk so no
                    // outer row is processed.
                    break;
                }
                // GetParent needs a Visual; the cast gives null when the parent is not one, and
                // that ends the loop.
                parent = VisualTreeHelper.GetParent(parent) as Visual;
            }
        }
        private void editSelectedAttachment(object sender, RoutedEventArgs e)
        {
            DependencyObject parent = sender as DependencyObject;
            while (parent != null)
            {
                if (parent is DataGridRow)
                {
                    string itemString = (string)((DataGridRow)parent).Item;
                    string[] words = this.newTaskMethod.Parameters[6].Split('§');
                    // The one-element default lets the checks on index 0 below run even when no
                    // entry matches the row. Then none of the branches apply and AddAttachment
                    // opens with empty fields.
                    string[] selectedAttachmentParameters = { "" };
                    string selectedAttachmentWhole = "";

                    for (int i = 0; i < words.Length; i++)
                    {
                        if (utils.getAttachmentDescription(words[i]) == itemString)
                        {
                            // An entry splits on '¢' into its kind, then its fields. File has a
                            // path at 1. Image has a path at 1 and a tag at 2. Database data has a
                            // connection name at 1, SQL at 2 and a table tag at 3.
                            selectedAttachmentParameters = words[i].Split('¢');
                            selectedAttachmentWhole = words[i];
                            break;
                        }
                    }

                    AddAttachment window = new AddAttachment();
                    if (selectedAttachmentParameters[0] == "File")
                    {
                        window.rbFile.IsChecked = true;
                        window.filePathFile.Text = selectedAttachmentParameters[1];
                    }
                    else if (selectedAttachmentParameters[0] == "Image")
                    {
                        window.rbImage.IsChecked = true;
                        window.filePathImage.Text = selectedAttachmentParameters[1];
                        window.imageTag.Text = selectedAttachmentParameters[2];
                    }
                    else if (selectedAttachmentParameters[0] == "Database data")
                    {
                        window.rbDatabase.IsChecked = true;
                        // Selects the ODBC connection whose Name matches. There is no break, so
                        // with duplicate names the last match wins, and with no match the combo
                        // keeps its own selection.
                        for (int j = 0; j < window.dataSourceODBC.Items.Count; j++)
                        {
                            ODBCConnection connection = (ODBCConnection)window.dataSourceODBC.Items[j];
                            if (connection.Name == selectedAttachmentParameters[1])
                            {
                                window.dataSourceODBC.SelectedIndex = j;
                            }
                        }
                        window.dataSourceODBCSQL.Text = selectedAttachmentParameters[2];
                        window.tableTag.Text = selectedAttachmentParameters[3];
                    }
                    // ShowDialog blocks until AddAttachment closes. An empty windowOut means the
                    // edit was dropped, and Parameters[6] stays as it was.
                    window.ShowDialog();
                    string editedAttachment = window.windowOut;

                    if (editedAttachment == "")
                    {
                        break;
                    }
                    else
                    {
                        // String.Replace swaps every occurrence of the old entry text for the new
                        // one, so identical entries are edited together.
                        this.newTaskMethod.Parameters[6] = this.newTaskMethod.Parameters[6].Replace(selectedAttachmentWhole, editedAttachment);
                        break;
                    }
                }
                parent = VisualTreeHelper.GetParent(parent) as Visual;
            }
        }
        private void fillEmailAccounts(object sender, EventArgs e)
        {
            // Binds the shared account list, then selects the account whose Username equals
            // Parameters[0]. With Parameters[0] empty the first account is selected; with a value
            // that matches none, the selection is left as it was.
            ComboBox cmbBx = (ComboBox)sender;
            cmbBx.ItemsSource = MainWindow.userEmailAccounts;
            cmbBx.Items.Refresh();
            if (this.newTaskMethod.Parameters[0] != "")
            {
                for (int i = 0; i < MainWindow.userEmailAccounts.Count; i++)
                {
                    if (MainWindow.userEmailAccounts[i].Username == this.newTaskMethod.Parameters[0])
                    {
                        cmbBx.SelectedIndex = i;
                        break;
                    }
                }

            }
            else
            {
                cmbBx.SelectedIndex = 0;
            }
        }
        private void fillFTPAccounts(object sender, EventArgs e)
        {
            // Only connections whose Type equals this combo's Tag text are listed, so one handler
            // can serve boxes for different connection types. Host is then matched against
            // Parameters[0] by position in this filtered list, and an empty value selects the
            // first entry.
            ComboBox cmbBx = (ComboBox)sender;
            List<FTPConnection> validFTPAccounts = new List<FTPConnection>();
            for (int i = 0; i < MainWindow.userFTPAccounts.Count; i++)
            {
                if (MainWindow.userFTPAccounts[i].Type == cmbBx.Tag.ToString())
                {
                    validFTPAccounts.Add(MainWindow.userFTPAccounts[i]);
                }
            }
            cmbBx.ItemsSource = validFTPAccounts;
            cmbBx.Items.Refresh();
            if (this.newTaskMethod.Parameters[0] != "")
            {
                for (int i = 0; i < validFTPAccounts.Count; i++)
                {
                    if (validFTPAccounts[i].Host == this.newTaskMethod.Parameters[0])
                    {
                        cmbBx.SelectedIndex = i;
                        break;
                    }
                }

            }
            else
            {
                cmbBx.SelectedIndex = 0;
            }
        }
        private void fillPrinters(object sender, EventArgs e)
        {
            // Shows the system default printer's name. A new PrinterSettings reports the default
            // printer, and nothing is written into Parameters here.
            Label printerLabel = (Label)sender;
            PrinterSettings pt = new PrinterSettings();
            printerLabel.Content = pt.PrinterName + " (system default)";
        }
        private void fillExcelSheet(object sender, EventArgs e)
        {
            ComboBox cmbBx = (ComboBox)sender;
            // Here the whole Tag is the parameter index, unlike the handlers that skip its first
            // five characters. The combo's own items are compared by ToString with the saved
            // value; an empty value selects item 0, and an unmatched one leaves the selection
            // alone.
            int parametersIndex = Int32.Parse(cmbBx.Tag.ToString());
            if (this.newTaskMethod.Parameters[parametersIndex] != "")
            {
                for (int i = 0; i < cmbBx.Items.Count; i++)
                {
                    if (cmbBx.Items[i].ToString() == this.newTaskMethod.Parameters[parametersIndex])
                    {
                        cmbBx.SelectedIndex = i;
                        break;
                    }
                }

            }
            else
            {
                cmbBx.SelectedIndex = 0;
            }
        }
        private void fillODBCConnections(object sender, EventArgs e)
        {
            ComboBox cmbBx = (ComboBox)sender;
            // Binds the shared ODBC list and selects by Name against Parameters[0], with the same
            // empty and no-match rules as fillEmailAccounts.
            cmbBx.ItemsSource = MainWindow.userODBCAccounts;
            cmbBx.Items.Refresh();
            if (this.newTaskMethod.Parameters[0] != "")
            {
                for (int i = 0; i < MainWindow.userODBCAccounts.Count; i++)
                {
                    if (MainWindow.userODBCAccounts[i].Name == this.newTaskMethod.Parameters[0])
                    {
                        cmbBx.SelectedIndex = i;
                        break;
                    }
                }

            }
            else
            {
                cmbBx.SelectedIndex = 0;
            }
        }
        private void fillEncryptionAlgos(object sender, EventArgs e)
        {
            ComboBox cmbBx = (ComboBox)sender;
            // The parameter index is the Tag text after its first five characters; a Tag of any
            // five characters followed by "4" gives index 4. Int32.Parse throws if the rest is not
            // a number.
            int parametersIndex = Int32.Parse(cmbBx.Tag.ToString().Substring(5));
            List<string> pgpEAs = new List<string>();
            pgpEAs.Add("AES128");
            pgpEAs.Add("AES192");
            pgpEAs.Add("AES256");
            pgpEAs.Add("Blowfish");
            pgpEAs.Add("Cast5");
            pgpEAs.Add("Des");
            pgpEAs.Add("Camellia128");
            pgpEAs.Add("Camellia192");
            pgpEAs.Add("Camellia256");
            pgpEAs.Add("Idea");
            pgpEAs.Add("Safer");
            pgpEAs.Add("TripleDes");
            pgpEAs.Add("Twofish");
            cmbBx.ItemsSource = pgpEAs;
            cmbBx.Items.Refresh();
            if (this.newTaskMethod.Parameters[parametersIndex] != "")
            {
                for (int i = 0; i < pgpEAs.Count; i++)
                {
                    if (pgpEAs[i] == this.newTaskMethod.Parameters[parametersIndex])
                    {
                        cmbBx.SelectedIndex = i;
                        break;
                    }
                }

            }
            else
            {
                // With nothing saved, index 2 selects "AES256" from the list above. A saved name
                // not in the list leaves the selection unchanged.
                cmbBx.SelectedIndex = 2;
            }
        }

        //methods and computer input functions
        private TreeViewItem getTreeView(string text)
        {
            // Builds a group header: an icon path on a 24 by 24 canvas, scaled by a Viewbox to 16
            // units high, beside a label with the group name. The geometry string comes from
            // utils.getIconMethods for that name, and Geometry.Parse throws if it is not valid
            // path markup.
            TreeViewItem treeItem = new TreeViewItem();
            StackPanel sPanel = new StackPanel();
            sPanel.Orientation = Orientation.Horizontal;

            Viewbox vBox = new Viewbox();
            vBox.Height = 16;
            Canvas canvas = new Canvas();
            canvas.Width = 24;
            canvas.Height = 24;
            canvas.Margin = new Thickness(0, 0, 5, 0);
            canvas.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            System.Windows.Shapes.Path path = new System.Windows.Shapes.Path();
            path.Data = Geometry.Parse(utils.getIconMethods(text));
            path.Fill = new SolidColorBrush(System.Windows.Media.Color.FromRgb(108, 108, 108));
            canvas.Children.Add(path);
            vBox.Child = canvas;

            Label label = new Label();
            label.Content = text;
            label.VerticalContentAlignment = System.Windows.VerticalAlignment.Center;
            label.Height = 16;
            label.Margin = new Thickness(0, 0, 0, 0);
            label.Padding = new Thickness(0, 0, 0, 0);

            sPanel.Children.Add(vBox);
            sPanel.Children.Add(label);

            // The Header is the StackPanel, not the text, so updateUIMethods cannot match a group
            // node to an action type.
            treeItem.Header = sPanel;
            return treeItem;
        }
        /// <summary>
        /// A modifier press opens a chord entry with its time and key but no '÷', and sets
        /// keySequenceInProgress; any other press outside a chord is a complete entry. Inside a
        /// chord every press, modifiers included, is appended as "++Key" until hookKeyUp closes it.
        /// Example: Ctrl down at 1200 ms, C down, C up, Ctrl up gives "1200×LControlKey++C÷".
        /// </summary>
        private void hookKeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
        {
            if (keySequenceInProgress == false)
            {
                if ((e.KeyCode == System.Windows.Forms.Keys.LControlKey) || (e.KeyCode == System.Windows.Forms.Keys.RControlKey) || (e.KeyCode == System.Windows.Forms.Keys.LMenu) || (e.KeyCode == System.Windows.Forms.Keys.RMenu) || (e.KeyCode == System.Windows.Forms.Keys.LShiftKey) || (e.KeyCode == System.Windows.Forms.Keys.RShiftKey) || (e.KeyCode == System.Windows.Forms.Keys.LWin) || (e.KeyCode == System.Windows.Forms.Keys.RWin) || (e.KeyCode == System.Windows.Forms.Keys.Control) || (e.KeyCode == System.Windows.Forms.Keys.Shift) || (e.KeyCode == System.Windows.Forms.Keys.Menu))
                {
                    keySequenceInProgress = true;
                    recordedEvents = recordedEvents + (stopwatch.ElapsedMilliseconds) + "×" + (e.KeyCode);
                }
                else
                {
                    recordedEvents = recordedEvents + (stopwatch.ElapsedMilliseconds) + "×" + (e.KeyCode) + "÷";
                }
            }
            else
            {
                recordedEvents = recordedEvents + "++" + (e.KeyCode);
            }
        }
        private void hookKeyUp(object sender, System.Windows.Forms.KeyEventArgs e)
        {
            // Only a modifier release ends a chord, writing the '÷' that hookKeyDown left open.
            // Releases of ordinary keys add nothing, because each press was already recorded. With
            // several modifiers held, releasing any one of them ends the chord.
            if (keySequenceInProgress == true)
            {
                if ((e.KeyCode == System.Windows.Forms.Keys.LControlKey) || (e.KeyCode == System.Windows.Forms.Keys.RControlKey) || (e.KeyCode == System.Windows.Forms.Keys.LMenu) || (e.KeyCode == System.Windows.Forms.Keys.RMenu) || (e.KeyCode == System.Windows.Forms.Keys.LShiftKey) || (e.KeyCode == System.Windows.Forms.Keys.RShiftKey) || (e.KeyCode == System.Windows.Forms.Keys.LWin) || (e.KeyCode == System.Windows.Forms.Keys.RWin) || (e.KeyCode == System.Windows.Forms.Keys.Control) || (e.KeyCode == System.Windows.Forms.Keys.Shift) || (e.KeyCode == System.Windows.Forms.Keys.Menu))
                {
                    keySequenceInProgress = false;
                    recordedEvents = recordedEvents + "÷";
                }
            }
        }
        private void hookMouseClick(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            // Left and right clicks become mlc and mrc entries; other buttons are ignored. No
            // click is written while mouseDragInProgress is set.
            if (mouseDragInProgress == false)
            {
                if (e.Button.ToString() == ("Left"))
                {
                    recordedEvents = recordedEvents + (stopwatch.ElapsedMilliseconds) + "×mlc÷";
                }
                else if (e.Button.ToString() == ("Right"))
                {
                    recordedEvents = recordedEvents + (stopwatch.ElapsedMilliseconds) + "×mrc÷";
                }
            }
        }
        private void hookMouseDragStarted(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            // A drag is recorded as a start entry and a finish entry, and the flag set here
            // suppresses plain clicks until hookMouseDragFinished clears it.
            recordedEvents = recordedEvents + (stopwatch.ElapsedMilliseconds) + "×mlds÷";
            mouseDragInProgress = true;
        }
        private void hookMouseDragFinished(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            recordedEvents = recordedEvents + (stopwatch.ElapsedMilliseconds) + "×mldf÷";
            mouseDragInProgress = false;
        }
        private void hookMouseDoubleClick(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            // Double clicks become their own mldc or mrdc entry. Unlike hookMouseClick, this
            // handler writes whether or not a drag is in progress.
            if (e.Button.ToString() == ("Left"))
            {
                recordedEvents = recordedEvents + (stopwatch.ElapsedMilliseconds) + "×mldc÷";
            }
            else if (e.Button.ToString() == ("Right"))
            {
                recordedEvents = recordedEvents + (stopwatch.ElapsedMilliseconds) + "×mrdc÷";
            }
        }
        private void hookMouseMove(object sender, Gma.System.MouseKeyHook.MouseEventExtArgs e)
        {
            // Each move becomes "ms×X|Y÷", for example "1530×640|480÷" for a move to 640,480 at
            // 1530 ms. Moves are skipped while the middle button is down or while a key chord is
            // open, so a chord entry is not split by move entries.
            if ((e.Button != System.Windows.Forms.MouseButtons.Middle) && (keySequenceInProgress == false))
            {
                recordedEvents = recordedEvents + (stopwatch.ElapsedMilliseconds) + "×" + (e.X) + "|" + (e.Y) + "÷";
            }
        }
        private void hookMouseWheel(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            // Wheel entries carry the signed Delta, for example "900×mw-120÷" for a delta of -120
            // at 900 ms.
            recordedEvents = recordedEvents + (stopwatch.ElapsedMilliseconds) + "×mw" + (e.Delta) + "÷";
        }
        private void itemClicked(object sender, EventArgs e)
        {
            // Runs when the tree is clicked. A click on an action resets the parameters to that
            // action's defaults; a click on a group node matches no type and expands the group
            // instead.
            updateUIMethods();
        }
        public void openFileDialogButton(object sender, RoutedEventArgs e)
        {
            Button button = (Button)sender;
            // The index comes from the Tag, as in fillEncryptionAlgos: the text after its first
            // five characters.
            int parametersIndex = Int32.Parse(button.Tag.ToString().Substring(5));
            Microsoft.Win32.OpenFileDialog openFileDialog = new Microsoft.Win32.OpenFileDialog();
            openFileDialog.Multiselect = false;
            openFileDialog.Filter = "All files (*.*)|*.*";
            // With existence and name checks off and a placeholder file name, the user can accept
            // a path that does not exist yet. The placeholder is cut from the result, so accepting
            // it unchanged inside a folder stores that folder's path with a trailing separator.
            openFileDialog.CheckFileExists = false;
            openFileDialog.CheckPathExists = false;
            openFileDialog.ValidateNames = false;
            openFileDialog.FileName = "(Enter filename)";
            // The filter is chosen by the button's Name. A name not listed keeps the all-files
            // filter set above, and every filter still offers "All files" as a second choice.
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
                openFileDialog.Filter = "Images |*.jpg*;*.jpeg*;*.bmp;*.png|All files (*.*)|*.*";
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
            // Cancel leaves the parameter untouched; only a confirmed dialog writes to Parameters
            // at the Tag's index.
            if (openFileDialog.ShowDialog() == true)
            {
                newTaskMethod.Parameters[parametersIndex] = openFileDialog.FileName.Replace("(Enter filename)", "");
            }
        }
        /// <summary>
        /// Uses a file dialog to pick a folder. If the chosen path is an existing file, its parent
        /// directory is stored instead; any other path, also one that does not exist yet, is
        /// stored as the folder.
        /// </summary>
        public void openFolderDialogButton(object sender, RoutedEventArgs e)
        {
            Button button = (Button)sender;
            int parametersIndex = Int32.Parse(button.Tag.ToString().Substring(5));
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Multiselect = false;
            openFileDialog.Filter = "All files (*.*)|*.*";
            openFileDialog.CheckFileExists = false;
            openFileDialog.CheckPathExists = false;
            openFileDialog.ValidateNames = false;
            openFileDialog.FileName = "(Enter folder name)";
            if (openFileDialog.ShowDialog() == true)
            {
                // Cutting the placeholder out means that accepting it unchanged while inside some
                // folder gives that folder's path with a trailing separator.
                string selectedFolder = openFileDialog.FileName.Replace("(Enter folder name)", "");
                if (!File.Exists(selectedFolder))
                {
                    newTaskMethod.Parameters[parametersIndex] = selectedFolder;
                }
                else
                {
                    newTaskMethod.Parameters[parametersIndex] = System.IO.Path.GetDirectoryName(selectedFolder);
                }
            }
        }
        private void previewMethodSearchTextAdd(object sender, TextChangedEventArgs e)
        {
            // Rebuilds the whole tree from methodGroups on every text change. Matching is a
            // lower-case substring test on action names only, so typing "pdf" also keeps the Excel
            // and Word items that mention PDF, each under its own group. Any earlier selection is
            // lost with the old items.
            _typeFilter = this.methodFilter.Text.ToLower();
            this.taskTreeView.Items.Clear();
            for (int i = 0; i < methodGroups.Count; i++)
            {
                TreeViewItem groupItem = getTreeView(methodGroups[i].Name);
                bool filterFound = false;
                // A non-empty filter expands every group it shows so the matches are visible. An
                // empty filter matches every action, since Contains("") is true, and shows all
                // groups collapsed.
                if (_typeFilter != "")
                {
                    groupItem.IsExpanded = true;
                }
                else
                {
                    groupItem.IsExpanded = false;
                }
                for (int j = 0; j < methodGroups[i].Elements.Count; j++)
                {
                    if (methodGroups[i].Elements[j].ToLower().Contains(_typeFilter))
                    {
                        TreeViewItem actionItem = new TreeViewItem { Header = methodGroups[i].Elements[j] };
                        groupItem.Items.Add(actionItem);
                        filterFound = true;
                    }
                }
                // Groups with no matching action are left out of the tree.
                if (filterFound)
                {
                    this.taskTreeView.Items.Add(groupItem);
                }
            }
            // The hint text is cleared while the box holds text and restored when it is emptied.
            if (_typeFilter != "")
            {
                HintAssist.SetHint((TextBox)sender, "");
            }
            else
            {
                HintAssist.SetHint((TextBox)sender, "Search actions...");
            }
            // Marking the event handled stops it from bubbling on to handlers higher in the tree.
            e.Handled = true;
        }
        private void pwBoxChanged(object sender, RoutedEventArgs e)
        {
            // Every change stores the output of utils.Protect for the whole password rather than
            // the typed text. pwBoxInit reverses it with Unprotect when the box is initialised.
            PasswordBox pwBox = (PasswordBox)sender;
            int parametersIndex = Int32.Parse(pwBox.Tag.ToString().Substring(5));
            this.newTaskMethod.Parameters[parametersIndex] = utils.Protect(pwBox.Password);
        }
        private void pwBoxInit(object sender, EventArgs e)
        {
            PasswordBox pwBox = (PasswordBox)sender;
            int parametersIndex = Int32.Parse(pwBox.Tag.ToString().Substring(5));
            // An empty parameter leaves the box blank; Unprotect is only called on a stored value.
            if (this.newTaskMethod.Parameters[parametersIndex] != "")
            {
                pwBox.Password = utils.Unprotect(this.newTaskMethod.Parameters[parametersIndex]);
            }
        }
        public void recordMouseKeyboardMovement(object sender, RoutedEventArgs e)
        {
            Button btn = (Button)sender;
            // Toggles recording. The first press clears the buffer and flags, starts the
            // stopwatch, creates the global hook, subscribes the handlers, turns the button red
            // and disables taskTreeCards so the action cannot be changed during a recording. The
            // second press unhooks and disposes the hook, trims the buffer and stores it.
            if (macroRecording == false)
            {
                stopwatch.Start();
                recordedEvents = "";
                mouseDragInProgress = false;
                keySequenceInProgress = false;
                // Hook.GlobalEvents gives system-wide events, so input aimed at other windows is
                // recorded too.
                globalHook = Hook.GlobalEvents();
                globalHook.MouseClick += this.hookMouseClick;
                globalHook.MouseDoubleClick += this.hookMouseDoubleClick;
                globalHook.MouseDragStarted += this.hookMouseDragStarted;
                globalHook.MouseDragFinished += this.hookMouseDragFinished;
                globalHook.MouseWheel += this.hookMouseWheel;
                globalHook.KeyDown += this.hookKeyDown;
                globalHook.KeyUp += this.hookKeyUp;
                globalHook.MouseMoveExt += this.hookMouseMove;
                macroRecording = true;
                btn.Foreground = new SolidColorBrush(Colors.IndianRed);
                taskTreeCards.IsEnabled = false;
                return;
            }
            else
            {
                stopwatch.Stop();
                // Stop followed by Reset makes the next recording start again from zero.
                stopwatch.Reset();
                globalHook.MouseClick -= this.hookMouseClick;
                globalHook.MouseDoubleClick -= this.hookMouseDoubleClick;
                globalHook.MouseDragStarted -= this.hookMouseDragStarted;
                globalHook.MouseDragFinished -= this.hookMouseDragFinished;
                globalHook.KeyDown -= this.hookKeyDown;
                globalHook.KeyUp -= this.hookKeyUp;
                globalHook.MouseMoveExt -= this.hookMouseMove;
                // Dispose releases the global hook, and macroRecording is cleared straight after
                // so OnClosed does not dispose it again.
                globalHook.Dispose();
                macroRecording = false;
                // Splitting on '÷' and keeping all but the last two parts drops the empty part
                // after the final '÷' along with the last complete entry. Example:
                // "10×mlc÷20×5|6÷30×mlc÷" splits into four parts and keeps "10×mlc÷20×5|6÷". An
                // empty buffer gives one part and stays empty.
                string[] splitMacro = recordedEvents.Split('÷');
                recordedEvents = "";
                for (int i = 0; i < splitMacro.Length - 2; i++)
                {
                    recordedEvents = recordedEvents + splitMacro[i] + "÷";
                }
                splitMacro = recordedEvents.Split('÷');
                int stopCount = 0;
                // Next, everything from the last remaining left click onward is cut. Scanning from
                // the end, the first part containing "mlc" marks the cut, and only the parts
                // before it are kept. Example: "10×mlc÷20×5|6÷30×7|8÷40×mlc÷" keeps
                // "10×mlc÷20×5|6÷30×7|8÷". With no left click, the buffer stays as trimmed above.
                for (int i = splitMacro.Length - 1; i >= 0; i--)
                {
                    if (splitMacro[i].Contains("mlc"))
                    {
                        stopCount++;
                        if (stopCount == 1)
                        {
                            string keptEvents = "";
                            for (int j = 0; j < i; j++)
                            {
                                keptEvents = keptEvents + splitMacro[j] + "÷";
                            }
                            recordedEvents = keptEvents;
                            break;
                        }
                    }
                }
                // The macro is written to Parameters[0] and replaces any earlier recording for
                // this action.
                newTaskMethod.Parameters[0] = recordedEvents;
                // The button goes back to a fixed blue, and the tree cards are enabled again.
                btn.Foreground = (SolidColorBrush)(new BrushConverter().ConvertFrom("#FF3F51B5"));
                taskTreeCards.IsEnabled = true;
            }

            return;
        }
        private void updateUIMethods()
        {
            //get selected task item first
            string selected = "";
            // Maps the selected tree item to a data template for contentMethod and a new
            // Parameters collection holding that type's defaults. The old collection is replaced,
            // so values entered for another type are lost on every selection, including a reselect
            // of the same item. Collection lengths range from five to ten, and handlers index into
            // them by position.
            if (this.taskTreeView.SelectedItem != null)
            {
                // Action items have a string Header, so ToString gives the action name. A group's
                // StackPanel header gives its type name instead, matches no branch and ends in the
                // expand branch at the bottom.
                selected = ((TreeViewItem)this.taskTreeView.SelectedItem).Header.ToString();
            }
            else
            {
                // Nothing selected, as when called from the constructor, is treated as the
                // file-copy action.
                selected = "Copy / move / delete file";
            }

            //get method details and parameter fields
            bool methodFound = true;
            if (selected == "Run Excel macro")
            {
                // The macro types share one template and five empty parameters; the Type string
                // set at the end is what tells them apart.
                contentMethod.ContentTemplate = this.FindResource("methodOffice") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "", "" };
            }
            else if (selected == "Run Access macro")
            {
                contentMethod.ContentTemplate = this.FindResource("methodOffice") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "", "" };
            }
            else if (selected == "Run Word macro")
            {
                contentMethod.ContentTemplate = this.FindResource("methodOffice") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "", "" };
            }
            else if (selected == "Run Outlook macro")
            {
                contentMethod.ContentTemplate = this.FindResource("methodOffice") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "", "" };
            }
            else if (selected == "Save email attachments to drive")
            {
                contentMethod.ContentTemplate = this.FindResource("methodEmailAttachments") as DataTemplate;
                // Both email-saving types share a template. Their defaults differ only at index 7,
                // "False" here and "True" for saving whole emails, with "5" and "minutes" at
                // indices 5 and 6.
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "", "", "5", "minutes", "False", "", "" };
            }
            else if (selected == "Save emails to drive")
            {
                contentMethod.ContentTemplate = this.FindResource("methodEmailAttachments") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "", "", "5", "minutes", "True", "", "" };
            }
            else if (selected == "Send email with status of active tasks")
            {
                contentMethod.ContentTemplate = this.FindResource("methodEmailTaskStatus") as DataTemplate;
                // This branch must stay before the Contains("Send email") test, which would
                // otherwise catch this type too. Index 4 defaults to a text starting with '=' that
                // uses NOW().
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "", "=\"Status of CalvaRex tasks \" & TEXT(NOW(),\"yyyy-mm-dd hh:mm\")", "", "", "true", "", "" };
            }
            else if (selected.Contains("Send email"))
            {
                // Catches both remaining send-email types. Ten slots leave room for Parameters[6],
                // where addEmailAttachment stores the '§'-joined attachment list.
                contentMethod.ContentTemplate = this.FindResource("methodEmail") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "", "", "", "", "False", "", "" };
            }
            else if (selected == "Copy / move / delete file")
            {
                contentMethod.ContentTemplate = this.FindResource("methodFileTransfer") as DataTemplate;
                // Defaults to "Copy" at index 0 and "true" at index 3.
                newTaskMethod.Parameters = new ObservableCollection<string> { "Copy", "", "", "true", "" };
            }
            else if (selected == "Copy / move / delete folder")
            {
                contentMethod.ContentTemplate = this.FindResource("methodFolderTransfer") as DataTemplate;
                // Six slots with "Include" at index 4; updateUIExistingMethods upgrades older
                // five-slot saves to this layout.
                newTaskMethod.Parameters = new ObservableCollection<string> { "Copy", "", "", "true", "Include", "" };
            }
            else if (selected == "Rename file")
            {
                contentMethod.ContentTemplate = this.FindResource("methodFileRename") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "true", "", "" };
            }
            else if (selected == "Move the mouse")
            {
                contentMethod.ContentTemplate = this.FindResource("methodMoveMouse") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "", "" };
            }
            else if (selected == "Rename folder")
            {
                contentMethod.ContentTemplate = this.FindResource("methodFolderRename") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "true", "", "" };
            }
            else if (selected == "Create folder")
            {
                contentMethod.ContentTemplate = this.FindResource("methodFolderCreate") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "true", "" };
            }
            else if (selected == "Open folder")
            {
                contentMethod.ContentTemplate = this.FindResource("methodFolderOpen") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "", "" };
            }
            else if (selected == "No action")
            {
                contentMethod.ContentTemplate = this.FindResource("methodNoAction") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "", "" };
            }
            else if (selected == "Run a program")
            {
                contentMethod.ContentTemplate = this.FindResource("methodRunProgram") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "", "" };
            }
            else if (selected == "Stop a program")
            {
                contentMethod.ContentTemplate = this.FindResource("methodStopProgram") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "", "" };
            }
            else if (selected == "Unzip file")
            {
                contentMethod.ContentTemplate = this.FindResource("methodUnzip") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "", "" };
            }
            else if (selected == "Zip file / folder")
            {
                contentMethod.ContentTemplate = this.FindResource("methodZip") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "", "" };
            }
            else if (selected == "Copy-paste Excel data")
            {
                contentMethod.ContentTemplate = this.FindResource("methodExcelToExcelTransfer") as DataTemplate;
                // Nine slots ending in "false"; updateUIExistingMethods appends that value to
                // saves with fewer slots.
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "", "", "", "Copy", "All", "false" };
            }
            else if (selected == "Transfer Excel data to text file")
            {
                contentMethod.ContentTemplate = this.FindResource("methodExcelToTextTransfer") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "", "", "true" };
            }
            else if (selected == "Transfer Excel data to Access")
            {
                contentMethod.ContentTemplate = this.FindResource("methodExcelTransferAccess") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "", "", "" };
            }
            else if (selected == "Transfer text file data to Excel")
            {
                contentMethod.ContentTemplate = this.FindResource("methodTextToExcelTransfer") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "", "", "true" };
            }
            else if (selected == "Refresh Excel workbook")
            {
                contentMethod.ContentTemplate = this.FindResource("methodExcelRefresh") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "", "", "" };
            }
            else if (selected == "Recalculate Excel workbook")
            {
                contentMethod.ContentTemplate = this.FindResource("methodExcelRecalculate") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "", "", "" };
            }
            else if (selected == "Open Excel workbook")
            {
                // Opening a workbook reuses the recalculate template, and "Open Word document"
                // reuses the Word refresh template; the Type string still tells each pair apart.
                contentMethod.ContentTemplate = this.FindResource("methodExcelRecalculate") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "", "", "" };
            }
            else if (selected == "Print Excel data to PDF")
            {
                contentMethod.ContentTemplate = this.FindResource("methodExcelToPDF") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "", "true", "" };
            }
            else if (selected == "Clear Excel data")
            {
                contentMethod.ContentTemplate = this.FindResource("methodExcelClear") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "All", "", "" };
            }
            else if (selected == "Run Access query / SQL")
            {
                contentMethod.ContentTemplate = this.FindResource("methodRunAccessQuery") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "", "", "" };
            }
            else if (selected == "Transfer Access data to Excel file")
            {
                contentMethod.ContentTemplate = this.FindResource("methodAccessTransferExcel") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "", "", "", "", "true", "true" };
            }
            else if (selected == "Transfer Access data to text file")
            {
                contentMethod.ContentTemplate = this.FindResource("methodAccessTransferText") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "", "", "", "", "true", "true" };
            }
            else if (selected == "Run ODBC database SQL / stored procedure")
            {
                contentMethod.ContentTemplate = this.FindResource("methodRunODBCQuery") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "", "", "" };
            }
            else if (selected == "Transfer ODBC database data to Excel file")
            {
                contentMethod.ContentTemplate = this.FindResource("methodODBCTransferExcel") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "", "", "", "", "true", "true" };
            }
            else if (selected == "Transfer ODBC database data to text file")
            {
                contentMethod.ContentTemplate = this.FindResource("methodODBCTransferText") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "", "", "", "", "true", "true" };
            }
            else if (selected == "Lock computer")
            {
                contentMethod.ContentTemplate = this.FindResource("methodComputerLock") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "", "" };
            }
            else if (selected == "Log off from computer")
            {
                contentMethod.ContentTemplate = this.FindResource("methodComputerLogOff") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "", "" };
            }
            else if (selected == "Restart computer")
            {
                contentMethod.ContentTemplate = this.FindResource("methodComputerRestart") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "", "" };
            }
            else if (selected == "Shut down computer")
            {
                contentMethod.ContentTemplate = this.FindResource("methodComputerShutdown") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "", "" };
            }
            else if (selected == "Run a VB script")
            {
                contentMethod.ContentTemplate = this.FindResource("methodRunVB") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "", "true" };
            }
            else if (selected == "Run an R script")
            {
                contentMethod.ContentTemplate = this.FindResource("methodRunR") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "", "" };
            }
            else if (selected == "Run a Python script")
            {
                contentMethod.ContentTemplate = this.FindResource("methodRunPython") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "", "" };
            }
            else if (selected == "Merge PDF files")
            {
                contentMethod.ContentTemplate = this.FindResource("methodPDFMerge") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "true", "" };
            }
            else if (selected == "Delete pages from PDF")
            {
                contentMethod.ContentTemplate = this.FindResource("methodPDFPageDelete") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "", "" };
            }
            else if (selected == "Split PDF file")
            {
                contentMethod.ContentTemplate = this.FindResource("methodPDFSplit") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "", "true" };
            }
            else if (selected == "Convert images to PDF")
            {
                contentMethod.ContentTemplate = this.FindResource("methodPDFConvertImage") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "true", "100", "", "", "", "", "" };
            }
            else if (selected == "Download file from website")
            {
                contentMethod.ContentTemplate = this.FindResource("methodHTTPDownload") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "", "true" };
            }
            else if (selected == "Download file with FTP")
            {
                contentMethod.ContentTemplate = this.FindResource("methodFTPDownload") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "true", "", "" };
            }
            else if (selected == "Download folder with FTP")
            {
                contentMethod.ContentTemplate = this.FindResource("methodFTPFolderDownload") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "true", "", "" };
            }
            else if (selected == "Delete file with FTP")
            {
                contentMethod.ContentTemplate = this.FindResource("methodFTPDelete") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "", "", "" };
            }
            else if (selected == "Upload file with FTP")
            {
                contentMethod.ContentTemplate = this.FindResource("methodFTPUpload") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "true", "", "" };
            }
            else if (selected == "Upload folder with FTP")
            {
                contentMethod.ContentTemplate = this.FindResource("methodFTPFolderUpload") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "true", "", "" };
            }
            else if (selected == "Transfer file from FTP to FTP")
            {
                contentMethod.ContentTemplate = this.FindResource("methodFTPTransfer") as DataTemplate;
                // Index 6 defaults to the user's temp folder from Path.GetTempPath, read at the
                // moment the type is selected.
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "", "false", "true", System.IO.Path.GetTempPath(), "", "" };
            }
            else if (selected == "Transfer Excel range to Word")
            {
                contentMethod.ContentTemplate = this.FindResource("methodExcelRangeToWord") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "", "", "" };
            }
            else if (selected == "Transfer Excel chart to Word")
            {
                contentMethod.ContentTemplate = this.FindResource("methodExcelChartToWord") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "", "", "" };
            }
            else if (selected == "Convert Word to PDF")
            {
                contentMethod.ContentTemplate = this.FindResource("methodWordToPDF") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "true", "", "", "" };
            }
            else if (selected == "Refresh Word links")
            {
                contentMethod.ContentTemplate = this.FindResource("methodWordRefresh") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "", "", "" };
            }
            else if (selected == "Open Word document")
            {
                contentMethod.ContentTemplate = this.FindResource("methodWordRefresh") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "", "", "" };
            }
            else if (selected == "Replace Word text")
            {
                contentMethod.ContentTemplate = this.FindResource("methodWordReplace") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "", "", "" };
            }
            else if (selected == "Open website")
            {
                contentMethod.ContentTemplate = this.FindResource("methodHTTPOpen") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "", "true" };
            }
            else if (selected == "Convert Excel range to screenshot")
            {
                contentMethod.ContentTemplate = this.FindResource("methodExcelRangeToImage") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "", "true", "false" };
            }
            else if (selected == "Display a message")
            {
                contentMethod.ContentTemplate = this.FindResource("methodMessage") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "false", "", "", "", "" };
            }
            else if (selected == "Set Excel range value / formula")
            {
                contentMethod.ContentTemplate = this.FindResource("methodExcelSet") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "", "", "" };
            }
            else if (selected == "Run a Powershell script")
            {
                contentMethod.ContentTemplate = this.FindResource("methodRunPowershell") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "", "", "" };
            }
            else if (selected == "Run a Javascript")
            {
                contentMethod.ContentTemplate = this.FindResource("methodRunJavascript") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "", "", "" };
            }
            else if (selected == "Backup task configs")
            {
                contentMethod.ContentTemplate = this.FindResource("methodConfigsBackup") as DataTemplate;
                // Index 2 defaults to a text starting with '=' that joins a fixed folder path with
                // today's date in yyyymmdd form; restore gets the same default.
                newTaskMethod.Parameters = new ObservableCollection<string> { "Copy", "", "=\"C:\\Users\\Public\\CalvaRex\\ConfigBackup_\" & TEXT(TODAY(),\"yyyymmdd\")", "true", "", "" };
            }
            else if (selected == "Restore task configs")
            {
                contentMethod.ContentTemplate = this.FindResource("methodConfigsRestore") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "=\"C:\\Users\\Public\\CalvaRex\\ConfigBackup_\" & TEXT(TODAY(),\"yyyymmdd\")", "true", "", "" };
            }
            else if (selected == "Print a document")
            {
                contentMethod.ContentTemplate = this.FindResource("methodPrintDocument") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "", "" };
            }
            else if (selected == "Upload file with SFTP")
            {
                contentMethod.ContentTemplate = this.FindResource("methodSFTPUpload") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "true", "", "", "" };
            }
            else if (selected == "Download file with SFTP")
            {
                contentMethod.ContentTemplate = this.FindResource("methodSFTPDownload") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "true", "", "", "" };
            }
            else if (selected == "Delete file with SFTP")
            {
                contentMethod.ContentTemplate = this.FindResource("methodSFTPDelete") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "", "", "", "" };
            }
            else if (selected == "Transfer file from SFTP to SFTP")
            {
                contentMethod.ContentTemplate = this.FindResource("methodSFTPTransfer") as DataTemplate;
                // As with the FTP-to-FTP type, index 6 defaults to the temp folder path.
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "", "false", "true", System.IO.Path.GetTempPath(), "", "" };
            }
            else if (selected == "Copy / move file with SFTP")
            {
                contentMethod.ContentTemplate = this.FindResource("methodSFTPCopyMove") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "true", "false", "", "" };
            }
            else if (selected == "Generate a PGP key")
            {
                contentMethod.ContentTemplate = this.FindResource("methodPGPKey") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "false", "", "", "", "" };
            }
            else if (selected == "Encrypt a file with PGP")
            {
                contentMethod.ContentTemplate = this.FindResource("methodPGPEncrypt") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "true", "", "", "" };
            }
            else if (selected == "Decrypt a file with PGP")
            {
                contentMethod.ContentTemplate = this.FindResource("methodPGPDecrypt") as DataTemplate;
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "", "", "", "" };
            }
            else if (selected == "Playback / record mouse and keyboard")
            {
                contentMethod.ContentTemplate = this.FindResource("methodMouseKeyboardPlayback") as DataTemplate;
                // A recording from recordMouseKeyboardMovement is written to index 0 of these
                // seven slots.
                newTaskMethod.Parameters = new ObservableCollection<string> { "", "", "", "", "", "", "" };
            }
            else
            {
                methodFound = false;
            }

            // On a match, actionType shows the type, which addMethod reads as Type. With no match
            // the selection is a group node, and it is expanded. A null selection cannot get here,
            // because it falls back to a type that matches.
            if (methodFound)
            {
                this.actionType.Content = selected;
            }
            else
            {
                ((TreeViewItem)taskTreeView.SelectedItem).IsExpanded = true;
            }
        }
        public void updateUIExistingMethods(Method inputMethod)
        {
            // Loads a saved action for editing. Older saves of two types are first upgraded in
            // place on inputMethod. Then name, type, status and parameters are copied into a new
            // Method that becomes newTaskMethod and contentMethod's content, so edits go to the
            // copy. The template is chosen by Type as in updateUIMethods, but saved parameters are
            // kept rather than reset.
            if (inputMethod.Type == "Copy-paste Excel data" && inputMethod.Parameters.Count < 9)
            {
                inputMethod.Parameters.Add("false");
            }
            // Earlier saves of this action had 5 parameters. An empty index 4 gets "Include", a
            // saved subfolder choice is kept, and a 6th slot is added.
            if (inputMethod.Type == "Copy / move / delete folder" && inputMethod.Parameters.Count < 6)
            {
                if (inputMethod.Parameters[4] == "")
                {
                    inputMethod.Parameters[4] = "Include";
                }
                inputMethod.Parameters.Add("");
            }

            //clone method as secondary collection to map this onto newTask UI control later
            Method tempMethod = new Method();
            // The copy gets its own collection, so adding or replacing entries here does not touch
            // inputMethod.Parameters.
            tempMethod.Parameters = new ObservableCollection<string>();
            tempMethod.Name = inputMethod.Name;
            tempMethod.Type = inputMethod.Type;
            // Status is carried over so that addMethod keeps an "Inactive" action inactive.
            tempMethod.Status = inputMethod.Status;
            for (int i = 0; i < inputMethod.Parameters.Count; i++)
            {
                // String.Clone returns the same instance, but strings are immutable, so sharing
                // them cannot change inputMethod's values.
                tempMethod.Parameters.Add((string)inputMethod.Parameters[i].Clone());
            }

            //also update action name while we are at it
            actionName.Text = inputMethod.Name;

            //change methodtype UI
            actionType.Content = inputMethod.Type;
            // Any type containing "macro" takes the shared macro template, which covers every "Run
            // … macro" item.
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
                // Checked before the generic Contains("Send email") branch, for the same reason as
                // in updateUIMethods.
                contentMethod.ContentTemplate = this.FindResource("methodEmailTaskStatus") as DataTemplate;
            }
            else if (inputMethod.Type.Contains("Send email"))
            {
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
            else if (inputMethod.Type == "Move the mouse")
            {
                contentMethod.ContentTemplate = this.FindResource("methodMoveMouse") as DataTemplate;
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
                // Shares the recalculate template, as in updateUIMethods.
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
            else if (inputMethod.Type == "Download folder with FTP")
            {
                contentMethod.ContentTemplate = this.FindResource("methodFTPFolderDownload") as DataTemplate;
            }
            else if (inputMethod.Type == "Delete file with FTP")
            {
                contentMethod.ContentTemplate = this.FindResource("methodFTPDelete") as DataTemplate;
            }
            else if (inputMethod.Type == "Upload file with FTP")
            {
                contentMethod.ContentTemplate = this.FindResource("methodFTPUpload") as DataTemplate;
            }
            else if (inputMethod.Type == "Upload folder with FTP")
            {
                contentMethod.ContentTemplate = this.FindResource("methodFTPFolderUpload") as DataTemplate;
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
                // Shares the Word refresh template, as in updateUIMethods.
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
            else if (inputMethod.Type == "Convert images to PDF")
            {
                contentMethod.ContentTemplate = this.FindResource("methodPDFConvertImage") as DataTemplate;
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
            else if (inputMethod.Type == "Playback / record mouse and keyboard")
            {
                contentMethod.ContentTemplate = this.FindResource("methodMouseKeyboardPlayback") as DataTemplate;
            }

            //map tempMethod onto UI
            this.newTaskMethod = tempMethod;
            // Setting Content after replacing newTaskMethod makes the template show the copy. A
            // Type with no branch above keeps whatever template was shown before.
            this.contentMethod.Content = this.newTaskMethod;
        }
        private void windowClose(object sender, RoutedEventArgs e)
        {
            // Cancels the dialog. newTaskMethod is cleared before closing, so windowOut gives
            // null; OnClosed still runs and releases a recording hook that is still active.
            newTaskMethod = null;
            this.Close();
        }
    }
}
