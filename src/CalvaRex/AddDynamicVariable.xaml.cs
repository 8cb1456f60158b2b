/*
 * Dialog that builds a DynamicVariable from the form and stores it in the shared
 * MainWindow.userDynamicVariables list, replacing entries with the same name. addVariable fills a
 * fresh twelve-slot Parameters list. Slot 0 holds the list separator, and slots 1 onward hold
 * source-specific settings in the layout that editVariable reads back into the controls.
 * Incomplete input shows a message in the addVariableWindowHost dialog host and keeps the window
 * open. The window is placed relative to the main window and can be dragged with the left mouse
 * button.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Odbc;
using System.Data.OleDb;
using System.Linq;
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
    ///     Interaction logic for AddDynamicVariable.xaml
    /// </summary>
    public partial class AddDynamicVariable : Window {
        private string output = "";
        private UtilLibrary utils = new UtilLibrary();
        /// <summary>
        /// One instance per window; each addVariable call overwrites its Type, Source and
        /// Parameters, and Name keeps its last value when no source button is checked.
        /// </summary>
        private DynamicVariable newDynamicVariable = new DynamicVariable() {
            Name = ""
        };
        public String windowOut {
            get { return output; }
            set { output = value; }
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e) {
            base.OnMouseLeftButtonDown(e);
            DragMove();
        }

        public AddDynamicVariable() {
            //disable animation on dialog show (window animations)
            MaterialDesignThemes.Wpf.Transitions.TransitionAssist.SetDisableTransitions(this, true);
            InitializeComponent();
            WindowStartupLocation = WindowStartupLocation.Manual;
            // Manual startup location lets these offsets of 60 and 100 from the main window's
            // corner take effect.
            Left = Application.Current.MainWindow.Left + 60;
            Top = Application.Current.MainWindow.Top + 100;
        }

        private void addODBCAccount(object sender, EventArgs e) {
            ManageODBCConnections manageODBCConnections = new ManageODBCConnections();
            manageODBCConnections.ShowDialog();
        }

        /// <summary>
        /// Declared async so it can await the incomplete-fields message before returning.
        /// </summary>
        private async void addVariable(object sender, EventArgs e) {
            //Add variable
            bool replacingDynamicVariable = false;

            //reset dynamic variable parameters
            newDynamicVariable.Parameters = new ObservableCollection<String>() {
                "",
                "",
                "",
                "",
                "",
                "",
                "",
                "",
                "",
                "",
                "",
                ""
            };

            //get output of component
            if ((bool)rbSingleValue.IsChecked) {
                // Parameters was just reset to twelve empty strings, so unwritten slots stay "".
                // Example text-file layout: [separator, path, "True"/"False", delimiter, column,
                // row].
                newDynamicVariable.Type = "Single value";
                newDynamicVariable.Parameters[0] = "";
            } else {
                newDynamicVariable.Type = "List";
                newDynamicVariable.Parameters[0] = variableListSeprator.Text;
            }

            // Name is only set inside a source branch; with no source checked it stays "" at
            // first, and validation below then stops the save.
            if ((bool)rbFormula.IsChecked) {
                newDynamicVariable.Name = variableName.Text;
                newDynamicVariable.Source = "Formula";
                newDynamicVariable.Parameters[1] = formula.Text;
            } else if ((bool)rbTextFile.IsChecked) {
                newDynamicVariable.Name = variableName.Text;
                newDynamicVariable.Source = "Text file";
                newDynamicVariable.Parameters[1] = filePathText.Text;
                // IsChecked is a nullable bool, so this writes "True" or "False", which
                // editVariable compares in lower case.
                newDynamicVariable.Parameters[2] = skipFileTextLine.IsChecked.ToString();
                newDynamicVariable.Parameters[3] = delimiter.Text;
                newDynamicVariable.Parameters[4] = columnNo.Text;
                newDynamicVariable.Parameters[5] = rowNo.Text;
            } else if ((bool)rbExcelFile.IsChecked) {
                newDynamicVariable.Name = variableName.Text;
                newDynamicVariable.Source = "Excel file";
                newDynamicVariable.Parameters[1] = filePathExcel.Text;
                newDynamicVariable.Parameters[2] = excelSheet.Text;
                newDynamicVariable.Parameters[3] = excelRange.Text;
            } else if ((bool)rbDatabase.IsChecked) {
                newDynamicVariable.Name = variableName.Text;
                newDynamicVariable.Source = "Database data";
                newDynamicVariable.Parameters[1] = dataSourceODBC.Text;
                newDynamicVariable.Parameters[2] = dataSourceODBCSQL.Text;
            }

            // Only Name and slot 1 are checked, so a text-file variable with a path but no
            // delimiter or column still passes.
            if (newDynamicVariable.Name == "" || newDynamicVariable.Parameters[1] == "") {
                // Awaited so the message appears in the host named addVariableWindowHost;
                // returning afterwards keeps the window open for correction.
                await DialogHost.Show(new DialogContent {
                    Header = "Dynamic variable fields incomplete",
                    Subheader = "Please fill out all fields for the dynamic variable"
                }, "addVariableWindowHost");
                return;
            }

            //check if variable will be replaced already has the variable name
            for (int i = 0; i < MainWindow.userDynamicVariables.Count(); i++) {
                // Exact, case-sensitive match; the loop does not stop at the first hit, so every
                // entry with this name is replaced.
                if (MainWindow.userDynamicVariables[i].Name == newDynamicVariable.Name) {
                    replacingDynamicVariable = true;
                    MainWindow.userDynamicVariables[i] = newDynamicVariable;
                }
            }
            // Appended only when no existing entry shared the name.
            if (!replacingDynamicVariable) { MainWindow.userDynamicVariables.Add(newDynamicVariable); }

            //close window
            Close();
        }

        /// <summary>
        /// Fills the controls only and leaves newDynamicVariable untouched; saving goes through
        /// addVariable, which replaces the old entry by name. If the name was changed, a new entry
        /// is added and the old one remains.
        /// </summary>
        public void editVariable(DynamicVariable editedVariable) {
            //set fields
            variableName.Text = editedVariable.Name;
            // Any Type other than "Single value" is treated as a list.
            if (editedVariable.Type == "Single value") {
                //set data
                rbSingleValue.IsChecked = true;
            } else {
                //move the seperator box
                listSepratorRow1.Height = new System.Windows.GridLength(10);
                listSepratorRow2.Height = new System.Windows.GridLength(30);

                //set data
                variableListSeprator.Text = editedVariable.Parameters[0];
                rbList.IsChecked = true;
            }

            if (editedVariable.Source == "Formula") {
                //set data
                rbFormula.IsChecked = true;
                formula.Text = editedVariable.Parameters[1];
            } else if (editedVariable.Source == "Text file") {
                //set data
                rbTextFile.IsChecked = true;
                filePathText.Text = editedVariable.Parameters[1];
                // Case-insensitive so the "True" written by addVariable matches; any other text
                // unchecks the box.
                if (editedVariable.Parameters[2].ToLower() == "true") { skipFileTextLine.IsChecked = true; } else { skipFileTextLine.IsChecked = false; }
                delimiter.Text = editedVariable.Parameters[3];
                columnNo.Text = editedVariable.Parameters[4];
                rowNo.Text = editedVariable.Parameters[5];
            } else if (editedVariable.Source == "Excel file") {
                //set data
                rbExcelFile.IsChecked = true;
                filePathExcel.Text = editedVariable.Parameters[1];
                excelSheet.Text = editedVariable.Parameters[2];
                excelRange.Text = editedVariable.Parameters[3];
            } else if (editedVariable.Source == "Database data") {
                //set data
                rbDatabase.IsChecked = true;
                dataSourceODBC.Text = editedVariable.Parameters[1];
                dataSourceODBCSQL.Text = editedVariable.Parameters[2];
            }
        }

        private void fillExcelSheet(object sender, EventArgs e) {
            ComboBox s = (ComboBox)sender;

            // While the sheet ComboBox initializes, newDynamicVariable still has Name "" and no
            // Parameters, so the first branch is only reached once Source and Parameters have been
            // set; slot 2 holds the sheet of an Excel-file variable.
            if (newDynamicVariable.Source == "Excel file" && newDynamicVariable.Parameters[2] != "") {
                // When no item matches the stored sheet name, the current selection is left as it
                // was.
                for (int i = 0; i < s.Items.Count; i++) {
                    if (s.Items[i].ToString() == newDynamicVariable.Parameters[2]) {
                        s.SelectedIndex = i;
                        return;
                    }
                }
            } else {
                s.SelectedIndex = 0;
            }
        }

        private void fillODBCConnections(object sender, EventArgs e) {
            ComboBox s = (ComboBox)sender;
            s.ItemsSource = MainWindow.userODBCAccounts;
            s.Items.Refresh();
            s.SelectedIndex = 0;
        }

        public void hideUnhideListSeparator(object sender, RoutedEventArgs e) {
            //hide or unhide list seperator
            if (((RadioButton)sender).Name == "rbSingleValue") {
                //hide
                listSepratorRow1.Height = new System.Windows.GridLength(0);
                listSepratorRow2.Height = new System.Windows.GridLength(0);
            } else {
                //show
                listSepratorRow1.Height = new System.Windows.GridLength(10);
                listSepratorRow2.Height = new System.Windows.GridLength(30);
            }
        }

        public void openFileDialogButton(object sender, RoutedEventArgs e) {
            Button fileBut = (Button)sender;
            OpenFileDialog fileDialog = new OpenFileDialog();
            // The button's Tag picks the filter; "*.xls*" matches .xls, .xlsx and .xlsm names.
            if (fileBut.Tag.ToString() == "text") {
                fileDialog.Filter = "All files (*.*)|*.*";
            } else if (fileBut.Tag.ToString() == "excel") {
                fileDialog.Filter = "Excel files|*.xls*|All files (*.*)|*.*";
            } else {
                fileDialog.Filter = "All files (*.*)|*.*";
            }

            if ((bool)fileDialog.ShowDialog()) {
                // For any tag other than "text" or "excel", the chosen path is discarded.
                if (fileBut.Tag.ToString() == "text") {
                    filePathText.Text = fileDialog.FileName;
                } else if (fileBut.Tag.ToString() == "excel") {
                    filePathExcel.Text = fileDialog.FileName;
                }
            }
        }

        private void windowClose(object sender, RoutedEventArgs e) {
            // Closes without touching userDynamicVariables, so only addVariable changes the shared
            // list.
            output = "";
            Close();
        }
    }
}
