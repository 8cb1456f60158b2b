/*
 * Lets the user add, edit and remove the dynamic variables held in the shared static list
 * MainWindow.userDynamicVariables, which the VariablesList grid shows. Adding and editing open an
 * AddDynamicVariable dialog modally, and row buttons find their variable by walking up the visual
 * tree to the enclosing DataGridRow. Edits and removals write the whole list, with
 * MainWindow.appSettings, through writeDynamicVariableConfigs, and after each change the grid is
 * rebound to show the list's current contents.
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
    /// Interaction logic for ManageDynamicVariables.xaml
    /// </summary>
    public partial class ManageDynamicVariables : Window
    {
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            DragMove();
        }
        UtilLibrary utils = new UtilLibrary();
        public ManageDynamicVariables()
        {
            InitializeComponent();
            WindowStartupLocation = WindowStartupLocation.Manual;
            // Opens offset from the main window: with the main window at Left 100, Top 50, this
            // window opens at 140, 130.
            this.Left = App.Current.MainWindow.Left + 40;
            this.Top = App.Current.MainWindow.Top + 80;

            VariablesList.ItemsSource = MainWindow.userDynamicVariables;
        }
        private void addVariable(object sender, EventArgs e)
        {
            AddDynamicVariable addVariable = new AddDynamicVariable();
            addVariable.ShowDialog();
            // Clearing ItemsSource before assigning the same list again makes the grid rebuild its
            // rows; reassigning the same reference alone would not count as a change.
            VariablesList.ItemsSource = null;
            VariablesList.ItemsSource = MainWindow.userDynamicVariables;
        }

        private void editVariable(object sender, RoutedEventArgs e)
        {
            // Climbs from the clicked button through its visual parents to the DataGridRow that
            // holds it; if none is found, nothing is edited or written.
            Visual visual = sender as Visual;
            while (visual != null)
            {
                if (visual is DataGridRow)
                {
                    DynamicVariable variable = (DynamicVariable)(visual as DataGridRow).Item;
                    AddDynamicVariable addVariable = new AddDynamicVariable();
                    addVariable.editVariable(variable);
                    addVariable.addVariableButton.Content = "Update variable";
                    addVariable.ShowDialog();
                    // Runs after the modal dialog closes, whether or not the user changed
                    // anything.
                    utils.writeDynamicVariableConfigs(MainWindow.userDynamicVariables, MainWindow.appSettings);
                    break;
                }
                visual = VisualTreeHelper.GetParent(visual) as Visual;
            }
            VariablesList.ItemsSource = null;
            VariablesList.ItemsSource = MainWindow.userDynamicVariables;
        }

        private void removeVariable(object sender, RoutedEventArgs e)
        {
            Visual visual = sender as Visual;
            while (visual != null)
            {
                if (visual is DataGridRow)
                {
                    string variableName = ((DynamicVariable)(visual as DataGridRow).Item).Name;
                    // Only the first entry with a matching Name is removed, so with duplicate
                    // names one click deletes just one of them.
                    for (int i = 0; i < MainWindow.userDynamicVariables.Count; i++)
                    {
                        if (MainWindow.userDynamicVariables[i].Name == variableName)
                        {
                            MainWindow.userDynamicVariables.RemoveAt(i);
                            break;
                        }
                    }
                    // Written at once, so the removal persists even if the window is then closed
                    // with windowClose.
                    utils.writeDynamicVariableConfigs(MainWindow.userDynamicVariables, MainWindow.appSettings);
                    break;
                }
                visual = VisualTreeHelper.GetParent(visual) as Visual;
            }
            VariablesList.ItemsSource = null;
            VariablesList.ItemsSource = MainWindow.userDynamicVariables;
        }
        private void windowClose(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void saveChanges(object sender, RoutedEventArgs e)
        {
            utils.writeDynamicVariableConfigs(MainWindow.userDynamicVariables, MainWindow.appSettings);
            Close();
        }

        private void AddCardButton_Click(object sender, RoutedEventArgs e)
        {

        }
    }
}
