/*
 * A WPF window where the user picks a trigger type from a grouped, searchable tree, fills in its
 * settings and hands the result back through windowOut. The constructor builds the groups, fills
 * the tree and binds one Trigger object as the content of contentTrigger. updateUITriggers then
 * swaps that trigger's Parameters for a per-type collection and chooses the matching DataTemplate.
 * Handlers raised from those templates write into Parameters by index. addTrigger validates the
 * trigger and closes the window, windowClose discards it, and updateUIExistingTriggers loads a
 * copy of a saved trigger for editing.
 */
using MaterialDesignThemes.Wpf;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CalvaRex;

namespace tasker
{
    /// <summary> Allow adding a new trigger and returning it to the main configuration window </summary>
    public partial class AddTrigger : Window
    {
        // Trigger that will be returned to main window
        private Trigger newTaskTrigger;

        // Initial values of a trigger
        private ObservableCollection<string> initParamsTime = new ObservableCollection<string> { "Daily", (DateTime.Now.AddMinutes(-1).ToString("HH':'mm") + ":00"), "", "", "", "", "", "", "", DateTime.Now.ToShortDateString(), "1" };

        /// <summary>
        /// Each trigger type has its own collection, reused by updateUITriggers, so values typed
        /// for one type come back when the user switches away and returns. The dates are taken
        /// once, when the window is built.
        /// </summary>
        private ObservableCollection<string> initParamsFile = new ObservableCollection<string> { "", DateTime.Now.ToShortDateString(), "", "", "", "", "", "", "" };
        /// <summary>
        /// This collection also backs "No trigger", so a task chosen under a task trigger stays in
        /// index 0 after switching to "No trigger".
        /// </summary>
        private ObservableCollection<string> initParamsAnotherTask = new ObservableCollection<string> { "", DateTime.Now.ToShortDateString(), "", "", "", "", "", "", "" };
        /// <summary>
        /// Index 2 starts as "60" for a new ODBC trigger.
        /// </summary>
        private ObservableCollection<string> initParamsODBC = new ObservableCollection<string> { "", "", "60", "", "", "", "", "", "" };
        /// <summary>
        /// Index 5 starts as "2" for a new email trigger.
        /// </summary>
        private ObservableCollection<string> initParamsEmail = new ObservableCollection<string> { "", DateTime.Now.ToShortDateString(), "", "", "", "2", "", "", "" };
        /// <summary>
        /// New startup triggers start with "False" at index 2; saved startup triggers with an empty
        /// index 2 get "True" in updateUIExistingTriggers.
        /// </summary>
        private ObservableCollection<string> initParamsStartup = new ObservableCollection<string> { "", "", "False", "", "", "", "", "", "" };
        private ObservableCollection<string> initParamsLock = new ObservableCollection<string> { "", "", "", "", "", "", "", "", "" };
        private ObservableCollection<string> initParamsUnlock = new ObservableCollection<string> { "", "", "", "", "", "", "", "", "" };
        private ObservableCollection<string> initParamsWakeup = new ObservableCollection<string> { "", "", "", "", "", "", "", "", "" };
        /// <summary>
        /// Supplies trigger validation, tree icons and the registry change for startup launch.
        /// </summary>
        private UtilLibrary utils = new UtilLibrary();
        /// <summary>
        /// Feeds both the initial tree and each filtered rebuild; the element strings are also the
        /// type names matched in updateUITriggers and updateUIExistingTriggers.
        /// </summary>
        private List<MethodTriggerGroup> triggerGroups = new List<MethodTriggerGroup>();

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            // DragMove needs the left button held down, which is true inside this handler, so the
            // window can be dragged from any spot that doesn't handle the click itself.
            base.OnMouseLeftButtonDown(e);
            DragMove();
        }

        #region windowButtons

        /// <summary> Trigger that can be returned to calling main window </summary>
        public Trigger windowOut
        {
            // Returns null after windowClose; otherwise it is the same object the templates
            // edited.
            get { return newTaskTrigger; }
        }

        #endregion windowButtons

        /// <summary> Public constructor </summary>
        public AddTrigger()
        {
            // Disable animations on load
            MaterialDesignThemes.Wpf.Transitions.TransitionAssist.SetDisableTransitions(this, true);
            // Must run before the named elements taskTreeView and contentTrigger are used below.
            InitializeComponent();

            // Set window properties
            this.WindowStartupLocation = WindowStartupLocation.Manual;
            // Places the window at a fixed offset from the main window;
            // Application.Current.MainWindow must already be set.
            this.Left = Application.Current.MainWindow.Left + 40;
            this.Top = Application.Current.MainWindow.Top + 80;

            // Groups are reached by position in the lines that follow, so the order of the Add
            // calls must match those indices.
            triggerGroups.Add(new MethodTriggerGroup() { Name = "Time", Elements = new List<string>() });
            triggerGroups[0].Elements.Add("On time");

            triggerGroups.Add(new MethodTriggerGroup() { Name = "File status", Elements = new List<string>() });
            triggerGroups[1].Elements.Add("File created");
            triggerGroups[1].Elements.Add("File modified");
            triggerGroups[1].Elements.Add("File deleted");

            triggerGroups.Add(new MethodTriggerGroup() { Name = "CalvaRex task status", Elements = new List<string>() });
            triggerGroups[2].Elements.Add("Another task done");
            triggerGroups[2].Elements.Add("Another task error");

            triggerGroups.Add(new MethodTriggerGroup() { Name = "Emails", Elements = new List<string>() });
            triggerGroups[3].Elements.Add("Email received");

            triggerGroups.Add(new MethodTriggerGroup() { Name = "Database status", Elements = new List<string>() });
            triggerGroups[4].Elements.Add("ODBC SQL / sproc returns records");

            triggerGroups.Add(new MethodTriggerGroup() { Name = "Computer state changes", Elements = new List<string>() });
            triggerGroups[5].Elements.Add("At computer startup");
            triggerGroups[5].Elements.Add("At computer wake up from sleep");
            triggerGroups[5].Elements.Add("At computer unlock");
            triggerGroups[5].Elements.Add("At computer lock");

            triggerGroups.Add(new MethodTriggerGroup() { Name = "Manual run", Elements = new List<string>() });
            triggerGroups[6].Elements.Add("No trigger");

            // Fill trigger list
            for (int i = 0; i < triggerGroups.Count; i++)
            {
                // Group rows get an icon header built as a StackPanel, while element rows below
                // get a plain string header. updateUITriggers depends on this to tell the two
                // apart.
                TreeViewItem item = getTreeView(triggerGroups[i].Name);
                taskTreeView.Items.Add(item);
                // Only the first group, "Time", opens expanded.
                if (i == 0)
                {
                    item.IsExpanded = true;
                }
                for (int j = 0; j < triggerGroups[i].Elements.Count; j++)
                {
                    // The header string is exactly the type name that updateUITriggers matches on.
                    TreeViewItem elem = new TreeViewItem() { Header = triggerGroups[i].Elements[j] };
                    item.Items.Add(elem);
                }
            }

            // Premake a Trigger instance for minimum handling of variables between UI recreations
            newTaskTrigger = new Trigger() { Parameters = new ObservableCollection<string>() { "", "", "", "", "" } };
            // The templates bind to this trigger object. Its five-item Parameters list is replaced
            // at once by the next call.
            contentTrigger.Content = newTaskTrigger;
            // Nothing is selected yet, so this falls back to "On time" and loads the time
            // template.
            updateUITriggers();
        }

        /// <summary>
        /// The type comes from the triggerType label, which updateUITriggers and
        /// updateUIExistingTriggers set. setStartupConfig calls this again with null arguments once
        /// startup launch is enabled.
        /// </summary>
        public async void addTrigger(object sender, RoutedEventArgs e)
        {
            newTaskTrigger.Type = triggerType.Content.ToString();
            if (newTaskTrigger.Type == "At computer startup")
            {
                // Both settings must be on; if either is off, the prompt is shown instead of
                // saving.
                if (!MainWindow.appSettings.runAtStartup || !MainWindow.appSettings.runSchedulingAtStart)
                {
                    // The return keeps the window open with the trigger unchanged.
                    // setStartupConfig reruns this method after the settings are changed.
                    await DialogHost.Show(new DialogContent() { Header = "Configure CalvaRex to start with Windows?", Subheader = "For this trigger CalvaRex needs to be configured to launch when Windows starts." }, "startupNotificationHost");
                    return;
                }
            }
            if (newTaskTrigger.Type == "Another task done" || newTaskTrigger.Type == "Another task error")
            {
                // The task picker stores the task name, but the saved trigger keeps the task ID
                // instead. If validation then fails and the window stays open, fillTasks sees an
                // all-digit value and maps it back to a name. With no task chosen it is left empty,
                // which validateTrigger refuses.
                newTaskTrigger.Parameters[0] = MainWindow.userTasks.Find(i => i.Name == newTaskTrigger.Parameters[0])?.ID.ToString() ?? "";
                // Stamps the current time as LastRun for task-based triggers.
                newTaskTrigger.LastRun = DateTime.Now.ToString();
            }

            // On failure the window stays open and the user's input is kept. On success, Close
            // leaves newTaskTrigger set for the caller to read through windowOut.
            if (!utils.validateTrigger(newTaskTrigger))
            {
                await DialogHost.Show(new DialogContent() { Header = "Trigger fields incomplete", Subheader = "Please fill out all fields of the selected trigger" }, "triggerWindowHost");
            }
            else
            {
                Close();
            }
        }

        private void addEmailAccount(object sender, EventArgs e)
        {
            ManageEmailAccounts manageEmailAccounts = new ManageEmailAccounts();
            // Opens modally, so this handler blocks until the account window closes.
            manageEmailAccounts.ShowDialog();
        }

        private void addODBCAccount(object sender, EventArgs e)
        {
            ManageODBCConnections manageODBCConnections = new ManageODBCConnections();
            // Opens modally, like the email account window above.
            manageODBCConnections.ShowDialog();
        }

        private void checkBoxChangedWeekly(object sender, RoutedEventArgs e)
        {
            // Parameters[2] holds the checked day names as one comma-separated string, in click
            // order. Checking Monday and then Wednesday gives "Monday,Wednesday".
            CheckBox clickedBox = (CheckBox)sender;
            if (clickedBox.IsChecked == true)
            {
                if (newTaskTrigger.Parameters[2] == "")
                {
                    newTaskTrigger.Parameters[2] = clickedBox.Content.ToString();
                }
                else
                {
                    newTaskTrigger.Parameters[2] += "," + clickedBox.Content;
                }
            }
            else
            {
                // Removes the name and then repairs the commas. For example, unchecking Tuesday in
                // "Monday,Tuesday,Wednesday" gives "Monday,,Wednesday", and the next line turns
                // that into "Monday,Wednesday".
                newTaskTrigger.Parameters[2] = newTaskTrigger.Parameters[2].Replace(clickedBox.Content.ToString(), "");
                newTaskTrigger.Parameters[2] = newTaskTrigger.Parameters[2].Replace(",,", ",");
                // Unchecking the first day leaves a leading comma: "Monday,Tuesday" becomes
                // ",Tuesday", which is cut to "Tuesday".
                if (newTaskTrigger.Parameters[2].Length > 0 && newTaskTrigger.Parameters[2].Substring(0, 1) == ",")
                {
                    newTaskTrigger.Parameters[2] = newTaskTrigger.Parameters[2].Substring(1, newTaskTrigger.Parameters[2].Length - 1);
                }
                // Removing the last day, such as "Tuesday" from "Monday,Tuesday", leaves
                // "Monday,". Here the trailing comma is dropped.
                if (newTaskTrigger.Parameters[2].EndsWith(","))
                {
                    newTaskTrigger.Parameters[2] = newTaskTrigger.Parameters[2].Substring(0, newTaskTrigger.Parameters[2].Length - 1);
                }
            }
        }

        //Get treeview with icon from text
        private TreeViewItem getTreeView(string text)
        {
            // Builds a group header as an icon followed by a label. The icon is a 24x24 canvas
            // that the 16-high Viewbox scales down.
            TreeViewItem item = new TreeViewItem();
            StackPanel stack = new StackPanel();
            stack.Orientation = Orientation.Horizontal;
            Viewbox viewbox = new Viewbox();
            viewbox.Height = 16;
            Canvas canvas = new Canvas();
            canvas.Width = 24;
            canvas.Height = 24;
            canvas.Margin = new Thickness(0, 0, 5, 0);
            canvas.VerticalAlignment = VerticalAlignment.Center;
            System.Windows.Shapes.Path path = new System.Windows.Shapes.Path();
            // The icon string from utils is parsed as WPF path markup; Geometry.Parse throws if
            // the string can't be parsed.
            path.Data = System.Windows.Media.Geometry.Parse(utils.getIconTriggers(text));
            path.Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(108, 108, 108));
            canvas.Children.Add(path);
            viewbox.Child = canvas;
            Label label = new Label();
            label.Content = text;
            label.VerticalContentAlignment = VerticalAlignment.Center;
            label.Height = 16;
            label.Margin = new Thickness(0, 0, 0, 0);
            label.Padding = new Thickness(0, 0, 0, 0);
            stack.Children.Add(viewbox);
            stack.Children.Add(label);
            item.Header = stack;
            return item;
        }

        /// <summary>
        /// Lists task names for the task picker and selects the stored one. The stored value is
        /// either a name chosen in this window or a numeric ID, which addTrigger saves and
        /// updateUIExistingTriggers loads.
        /// </summary>
        private void fillTasks(object sender, EventArgs e)
        {
            ComboBox comboBox = (ComboBox)sender;
            //Get all task names in alphabetical order
            ObservableCollection<string> tasks = new ObservableCollection<string>();
            // Stays 0 when Parameters[0] is empty or not all digits, so the first name in sorted
            // order is selected.
            int currentTask = 0;
            for (int i = 0; i < MainWindow.userTasks.Count; i++)
            {
                tasks.Add(MainWindow.userTasks[i].Name);
            }
            // Sorting breaks the link between list position and MainWindow.userTasks, so the
            // stored value is matched by name below.
            tasks = new ObservableCollection<string>(tasks.OrderBy(i => i));
            comboBox.ItemsSource = tasks;
            if (newTaskTrigger.Parameters[0] != "")
            {
                // The empty check comes first because All over an empty string returns true.
                if (newTaskTrigger.Parameters[0].All(char.IsDigit))//procedure if ID is the last value
                {
                    // Find returns null if no task has this ID (the task was deleted); then no
                    // task is selected.
                    string taskName = MainWindow.userTasks.Find(i => i.ID == int.Parse(newTaskTrigger.Parameters[0]))?.Name;
                    // -1 clears the selection when no task has the stored ID.
                    currentTask = -1;
                    for (int i = 0; i < tasks.Count; i++)
                    {
                        // There is no break, so if two tasks share a name, the later one in sorted
                        // order is selected.
                        if (tasks[i] == taskName)
                        {
                            currentTask = i;
                        }
                    }
                }
            }
            comboBox.SelectedIndex = currentTask;
            comboBox.Items.Refresh();
        }

        private void fillEmailAccounts(object sender, EventArgs e)
        {
            // Fill with stored email accounts
            ComboBox comboBox = (ComboBox)sender;
            // Binds directly to the shared account list; Refresh makes the box show its current
            // contents.
            comboBox.ItemsSource = MainWindow.userEmailAccounts;
            comboBox.Items.Refresh();
            // A stored username selects the first account with that username. If none matches,
            // SelectedIndex keeps its current value. An empty value selects the first account.
            if (newTaskTrigger.Parameters[0] != "")
            {
                for (int i = 0; i < MainWindow.userEmailAccounts.Count; i++)
                {
                    if (MainWindow.userEmailAccounts[i].Username == newTaskTrigger.Parameters[0])
                    {
                        comboBox.SelectedIndex = i;
                        break;
                    }
                }
            }
            else
            {
                comboBox.SelectedIndex = 0;
            }
        }

        private void fillODBCConnections(object sender, EventArgs e)
        {
            // Fill with stored ODBC Connections
            ComboBox comboBox = (ComboBox)sender;
            // Works like fillEmailAccounts, but matches on the connection Name.
            comboBox.ItemsSource = MainWindow.userODBCAccounts;
            comboBox.Items.Refresh();
            if (newTaskTrigger.Parameters[0] != "")
            {
                for (int i = 0; i < MainWindow.userODBCAccounts.Count; i++)
                {
                    if (MainWindow.userODBCAccounts[i].Name == newTaskTrigger.Parameters[0])
                    {
                        comboBox.SelectedIndex = i;
                        break;
                    }
                }
            }
            else
            {
                comboBox.SelectedIndex = 0;
            }
        }

        private void itemClicked(object sender, EventArgs e)
        {
            // Rebuilds the parameter area for the newly selected tree item.
            updateUITriggers();
        }

        //Open files
        public void openFileDialogButton(object sender, RoutedEventArgs e)
        {
            Button openFileButton = (Button)sender;
            // The Tag text after its first five characters is the parameter index to fill. A Tag
            // such as "param1" gives 1; a Tag that is missing, too short or not numeric throws
            // here.
            int paramIndex = int.Parse(openFileButton.Tag.ToString().Substring(5));
            OpenFileDialog openFileDialog = new OpenFileDialog();
            // Only these names set a Filter; any other button name leaves the dialog's Filter
            // unset.
            if (openFileButton.Name == "openFileButtonTriggerFile" || openFileButton.Name == "openFileButtonMethodFile2" || openFileButton.Name == "openFileButtonMethodFile3")
            {
                openFileDialog.Filter = "All files (*.*)|*.*";
            }
            else if (openFileButton.Name == "openFileButtonMethodOffice")
            {
                // The first filter entry covers *.xls* (so .xls, .xlsx, .xlsm) and Access
                // .accdb/.mdb files.
                openFileDialog.Filter = "Excel/Access files|*.xls*;*.accdb;*.mdb|All files (*.*)|*.*";
            }
            // ShowDialog returns bool?; cancel or close leaves the parameter unchanged.
            if (openFileDialog.ShowDialog() == true)
            {
                newTaskTrigger.Parameters[paramIndex] = openFileDialog.FileName;
            }
        }

        /// <summary>
        /// Update UI with the filtered triggers
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void previewTriggerSearchTextAdd(object sender, TextChangedEventArgs e)
        {
            // Get filtering text
            string filter = triggerFilter.Text.ToLower();
            // The tree is rebuilt from triggerGroups on every keystroke, so any earlier selection
            // is lost.
            taskTreeView.Items.Clear();
            for (int i = 0; i < triggerGroups.Count; i++)
            {
                TreeViewItem item = getTreeView(triggerGroups[i].Name);
                bool itemAdded = false;
                // While a filter is present, groups open so the matches can be seen; clearing the
                // filter collapses them all.
                if (filter != "")
                {
                    item.IsExpanded = true;
                }
                else
                {
                    item.IsExpanded = false;
                }
                for (int j = 0; j < triggerGroups[i].Elements.Count; j++)
                {
                    // Matching is a case-insensitive substring test on element names only, not on
                    // group names. An empty filter matches every element. For example, "lock"
                    // keeps only "At computer unlock" and "At computer lock" under "Computer state
                    // changes".
                    if (triggerGroups[i].Elements[j].ToLower().Contains(filter))
                    {
                        TreeViewItem elem = new TreeViewItem() { Header = triggerGroups[i].Elements[j] };
                        item.Items.Add(elem);
                        itemAdded = true;
                    }
                }
                // Groups with no matching element are left out of the tree.
                if (itemAdded)
                {
                    taskTreeView.Items.Add(item);
                }
            }
            if (filter != "")
            {
                // The hint is blanked while text is present and put back when the box is empty.
                HintAssist.SetHint(((TextBox)sender), "");
            }
            else
            {
                HintAssist.SetHint(((TextBox)sender), "Search actions...");
            }
            // Stops the TextChanged event from being handled again by parent elements.
            e.Handled = true;
        }

        /// <summary>
        /// Reset the time trigger parameters for the selected recurrence
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void recurrenceChanged(object sender, RoutedEventArgs e)
        {
            // Builds a new list of 11 time parameters for the chosen recurrence. This drops
            // earlier entries such as checked weekdays.
            RadioButton clickedButton = (RadioButton)sender;
            // One minute before now, with seconds set to zero: at 14:30:45 this gives "14:29:00".
            // The colon is quoted so it stays literal whatever the culture's time separator.
            string now = DateTime.Now.AddMinutes(-1).ToString("HH':'mm") + ":00";
            // "Time" at index 0 is only a placeholder that the next line overwrites. Index 9 gets
            // today's date and index 10 gets "1", as in initParamsTime.
            ObservableCollection<string> param = new ObservableCollection<string> { "Time", "", "", "", "", "", "", "", "", DateTime.Today.ToShortDateString(), "1" };
            param[0] = clickedButton.Content.ToString();

            // Daily, Weekly and Once set the same values. A label matched by none of these checks
            // leaves index 1 empty.
            if (clickedButton.Content.ToString() == "Daily")
            {
                param[1] = now;
                param[3] = "";
                param[4] = "";
            }

            if (clickedButton.Content.ToString() == "Weekly")
            {
                param[1] = now;
                param[3] = "";
                param[4] = "";
            }

            // Monthly also sets index 5 to "working day".
            if (clickedButton.Content.ToString() == "Monthly")
            {
                param[1] = now;
                param[3] = "";
                param[4] = "";
                param[5] = "working day";
            }

            if (clickedButton.Content.ToString() == "Once")
            {
                param[1] = now;
                param[3] = "";
                param[4] = "";
            }

            // High frequency sets indexes 3, 4, 6 and 7 to "0", "24", "5" and "minute".
            if (clickedButton.Content.ToString() == "High frequency")
            {
                param[1] = now;
                param[3] = "0";
                param[4] = "24";
                param[6] = "5";
                param[7] = "minute";
            }

            // The trigger gets a new collection, not initParamsTime. Edits after this are lost if
            // the user picks "On time" in the tree again, because updateUITriggers puts
            // initParamsTime back.
            newTaskTrigger.Parameters = param;
        }

        public void setStartupConfig(object sender, RoutedEventArgs e)
        {
            // Both flags must be true for the startup check in addTrigger to pass on the rerun
            // below.
            MainWindow.appSettings.runAtStartup = true;
            MainWindow.appSettings.runSchedulingAtStart = true;
            // Writes the Windows startup entry through utils.
            utils.setStartupInRegistry(true);
            DialogHost.CloseDialogCommand.Execute(null, null);
            // Reruns the save now that the startup check passes; sender and e are unused there.
            addTrigger(null, null);
        }

        private void triggerTypeChanged(object sender, EventArgs e)
        {
            updateUITriggers();
        }

        //Update UI when a new trigger type is selected
        public void updateUITriggers()
        {
            // Check which trigger type is selected
            string selectedTrigger = "";
            // With nothing selected, this uses "On time", which is how the constructor loads its
            // first template.
            if (taskTreeView.SelectedItem != null)
            {
                // For element rows this is the plain type name. For group rows the header is a
                // StackPanel, whose text matches no type, so control reaches the else branch.
                selectedTrigger = ((TreeViewItem)taskTreeView.SelectedItem).Header.ToString();
            }
            else
            {
                selectedTrigger = "On time";
            }
            bool triggerFound = true;

            //On time selected
            if (selectedTrigger == "On time")
            {
                // Reuses the stored per-type collection, so values already typed for this type
                // reappear.
                newTaskTrigger.Parameters = initParamsTime;
                contentTrigger.ContentTemplate = FindResource("triggerTime") as DataTemplate;
            }

            //On file status changed sleccted
            else if ((selectedTrigger == "File created" || selectedTrigger == "File modified") || selectedTrigger == "File deleted")
            {
                newTaskTrigger.Parameters = initParamsFile;
                contentTrigger.ContentTemplate = FindResource("triggerFile") as DataTemplate;
            }

            //Email received selected
            else if (selectedTrigger == "Email received")
            {
                newTaskTrigger.Parameters = initParamsEmail;
                contentTrigger.ContentTemplate = FindResource("triggerEmail") as DataTemplate;
            }

            //Another task selected
            else if (selectedTrigger == "Another task done" || selectedTrigger == "Another task error")
            {
                newTaskTrigger.Parameters = initParamsAnotherTask;
                contentTrigger.ContentTemplate = FindResource("triggerAnotherTask") as DataTemplate;
            }

            //ODBC accounts
            else if (selectedTrigger == "ODBC SQL / sproc returns records")
            {
                newTaskTrigger.Parameters = initParamsODBC;
                contentTrigger.ContentTemplate = FindResource("triggerODBCQuery") as DataTemplate;
            }

            //Startup
            else if (selectedTrigger == "At computer startup")
            {
                newTaskTrigger.Parameters = initParamsStartup;
                contentTrigger.ContentTemplate = FindResource("triggerStartup") as DataTemplate;
            }

            //Unlock
            else if (selectedTrigger == "At computer unlock")
            {
                newTaskTrigger.Parameters = initParamsUnlock;
                contentTrigger.ContentTemplate = FindResource("triggerUnlock") as DataTemplate;
            }

            //Lock
            else if (selectedTrigger == "At computer lock")
            {
                newTaskTrigger.Parameters = initParamsLock;
                contentTrigger.ContentTemplate = FindResource("triggerLock") as DataTemplate;
            }

            //Wakeup
            else if (selectedTrigger == "At computer wake up from sleep")
            {
                newTaskTrigger.Parameters = initParamsWakeup;
                contentTrigger.ContentTemplate = FindResource("triggerWakeup") as DataTemplate;
            }

            //No trigger
            else if (selectedTrigger == "No trigger")
            {
                newTaskTrigger.Parameters = initParamsAnotherTask;
                contentTrigger.ContentTemplate = FindResource("triggerNoTrigger") as DataTemplate;
            }
            else
            {
                // A group row was clicked. The code then expands it, and the triggerType label and
                // current parameters stay as they were.
                triggerFound = false;
            }

            //Update class
            if (triggerFound)
            {
                // addTrigger reads the type from this label, so an unmatched click does not change
                // the type being saved.
                triggerType.Content = selectedTrigger;
            }
            else
            {
                ((TreeViewItem)taskTreeView.SelectedItem).IsExpanded = true;
            }
        }

        /// <summary>
        /// Loads an existing trigger for editing. Type, parameters and LastRun go into a new
        /// Trigger, and only its values are moved into newTaskTrigger.
        /// </summary>
        public void updateUIExistingTriggers(Trigger inputTrigger)
        {
            //backwards compatibility for startup with no autostart parameters
            if (inputTrigger.Type == "At computer startup" && inputTrigger.Parameters[2] == "")
            {
                // This changes the caller's own trigger, before the copy is made.
                inputTrigger.Parameters[2] = "True";
            }
            Trigger newTrigger = new Trigger();
            newTrigger.Parameters = new ObservableCollection<string>();
            //To avoid passing by reference, construct a new object manually
            newTrigger.Type = inputTrigger.Type;
            // The new collection is what keeps the two triggers apart, since string Clone returns
            // the same immutable string. The count follows the saved list and is not padded to the
            // template's length.
            for (int i = 0; i < inputTrigger.Parameters.Count; i++)
            {
                newTrigger.Parameters.Add((string)inputTrigger.Parameters[i].Clone());
            }
            // A null LastRun stays null in the copy.
            if (inputTrigger.LastRun != null)
            {
                newTrigger.LastRun = (string)inputTrigger.LastRun.Clone();
            }

            // Update trigger type box
            triggerType.Content = inputTrigger.Type;

            // Select the correct trigger content
            if (inputTrigger.Type == "On time")
            {
                // Each check stands alone. An unknown type leaves the current template in place,
                // while the label still shows that type.
                contentTrigger.ContentTemplate = FindResource("triggerTime") as DataTemplate;
            }

            if (inputTrigger.Type == "File created" || inputTrigger.Type == "File modified" || inputTrigger.Type == "File deleted")
            {
                contentTrigger.ContentTemplate = FindResource("triggerFile") as DataTemplate;
            }

            if (inputTrigger.Type == "Another task done" || inputTrigger.Type == "Another task error")
            {
                contentTrigger.ContentTemplate = FindResource("triggerAnotherTask") as DataTemplate;
            }

            if (inputTrigger.Type == "No trigger")
            {
                contentTrigger.ContentTemplate = FindResource("triggerNoTrigger") as DataTemplate;
            }

            if (inputTrigger.Type == "At computer startup")
            {
                contentTrigger.ContentTemplate = FindResource("triggerStartup") as DataTemplate;
            }

            if (inputTrigger.Type == "At computer unlock")
            {
                contentTrigger.ContentTemplate = FindResource("triggerUnlock") as DataTemplate;
            }

            if (inputTrigger.Type == "At computer lock")
            {
                contentTrigger.ContentTemplate = FindResource("triggerLock") as DataTemplate;
            }

            if (inputTrigger.Type == "At computer wake up from sleep")
            {
                contentTrigger.ContentTemplate = FindResource("triggerWakeup") as DataTemplate;
            }

            if (inputTrigger.Type == "ODBC SQL / sproc returns records")
            {
                contentTrigger.ContentTemplate = FindResource("triggerODBCQuery") as DataTemplate;
            }

            if (inputTrigger.Type == "Email received")
            {
                contentTrigger.ContentTemplate = FindResource("triggerEmail") as DataTemplate;
            }

            // Select trigger in UI
            newTaskTrigger.Type = newTrigger.Type;
            // Parameters now refers to none of the initParams collections. If the user later
            // clicks the same type in the tree, updateUITriggers swaps in the stored defaults and
            // the loaded values are no longer shown.
            newTaskTrigger.Parameters = newTrigger.Parameters;
            newTaskTrigger.LastRun = newTrigger.LastRun;
        }

        private void windowClose(object sender, RoutedEventArgs e)
        {
            // Setting this to null tells the caller, through windowOut, that the user cancelled.
            newTaskTrigger = null;
            Close();
        }
    }
}
