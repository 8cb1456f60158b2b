/*
 * Runs a modal window that builds one TaskConfig. The user adds actions and triggers through the
 * AddMethod and AddTrigger dialogs, and each one appears as a card in a grid; addTask then fills
 * the remaining settings from the form and closes the window, and callers read the result through
 * windowOut. Cards and list entries stay in step through an ID made of "M" or "T" plus the list
 * index, which card buttons carry as their Tag. Every card handler parses that Tag, changes
 * newTaskConfig, and rebuilds the affected cards. In each card grid the code treats child 0 as a
 * non-card element, so card i is Children[i+1] in row i, and any move or removal must rewrite IDs,
 * numbers and rows together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows; //uses UIElement
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using System.Media;
using System.Diagnostics;
using MaterialDesignThemes.Wpf;
using System.Windows.Media.Animation;
using System.ServiceProcess;
using System.Xml.Serialization;
using System.Windows.Shell;
using System.Windows.Input;
using Dragablz.Dockablz;
using Dragablz;
using System.Windows.Documents;
using System.Globalization;
using tasker;
using Trigger = tasker.Trigger;

namespace CalvaRex
{
    public partial class AddTask : Window
    {
        /// <summary>
        /// Lets the borderless window be dragged by pressing the left button anywhere on it that
        /// does not handle the click itself.
        /// </summary>
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            // DragMove needs the left button to be down, which holds here because this runs from
            // the left-button-down handler.
            this.DragMove();
        }

        /// <summary>
        /// Exposes the config being built. windowClose replaces it with a fresh one whose ID is -1,
        /// so after a discard this returns that blank config instead of the edited one.
        /// </summary>
        public TaskConfig windowOut { get { return this.newTaskConfig; } }

        /// <summary>
        /// Helper that supplies IDs, validation, cloning, descriptions and icons for every card
        /// built below.
        /// </summary>
        UtilLibrary utils = new UtilLibrary();
        // TaskConfig
        public TaskConfig newTaskConfig = new TaskConfig { ID = -1, OrderID = -1, Triggers = new List<Trigger>(), Methods = new List<Method>(), Status = "Init", LastRun = "-" };

        // Card structures
        private List<MethodTriggerItem> items = new List<MethodTriggerItem>();
        /// <summary>
        /// When false, removeCard skips its confirmation prompt and acts as if the user had
        /// confirmed; addItem clears it only around its own removeCard calls.
        /// </summary>
        private bool uiDialog = true;
        /// <summary>
        /// Set to true by setUIResponse when the confirmation dialog is accepted, and read by
        /// removeCard once its awaited dialog returns.
        /// </summary>
        private bool uiResponse;

        /// <summary>
        /// Opens the window 40 pixels right of and 80 pixels below the application's main window,
        /// so a main window must already exist.
        /// </summary>
        public AddTask()
        {
            // Animations off
            MaterialDesignThemes.Wpf.Transitions.TransitionAssist.SetDisableTransitions(this, true);
            
            // Transitions are switched off before the XAML loads, so the controls it creates start
            // with animations disabled.
            InitializeComponent();

            // Manual placement is needed; otherwise WPF ignores the Left and Top values set below.
            this.WindowStartupLocation = WindowStartupLocation.Manual;
            this.Left = System.Windows.Application.Current.MainWindow.Left + 40;
            this.Top = System.Windows.Application.Current.MainWindow.Top + 80;

            List<MethodTriggerGroup> groups = new List<MethodTriggerGroup>();
        }

        /// <summary>
        /// Wraps a CardElement in a ContentPresenter that uses the "cardUI" template, appends a
        /// 105-pixel row, and places the card in row cardGridRow. Callers pass the card's list
        /// index as the row, and because the card is appended after child 0 it ends up at
        /// Children[index + 1].
        /// </summary>
        public void addCard(Grid cardGrid, CardElement newCardContent, int cardGridRow)
        {
            ContentPresenter newContent = new ContentPresenter();
            // FindResource throws if no "cardUI" resource can be found from this window.
            newContent.ContentTemplate = FindResource("cardUI") as DataTemplate; ;
            newContent.Content = newCardContent;
            RowDefinition rowCustom = new RowDefinition();
            rowCustom.Height = new GridLength(105, GridUnitType.Pixel);
            cardGrid.RowDefinitions.Add(rowCustom);
            cardGrid.Children.Add(newContent);
            Grid.SetRow(newContent, cardGridRow);
        }

        /// <summary>
        /// Handler for the create button. It fills every field of newTaskConfig from the form, and
        /// if no action exists it shows a dialog and returns with the window still open. Otherwise
        /// it adds a placeholder trigger when there are none and closes the window, which leaves
        /// the result in windowOut.
        /// </summary>
        public async void addTask(object sender, RoutedEventArgs e)
        {

            // ID (Create New Task)
            if (newTaskConfig.ID == -1){
                // The -1 values come from the field initializer, so IDs are only assigned to a new
                // config and a config that already carries IDs keeps them.
                newTaskConfig.ID = utils.getAvailableUserTaskID();
            }

            // OrderID (Create New Task)
            if (newTaskConfig.OrderID == -1) {
                // The OrderID is assigned in the same way as the ID above, only while it still
                // holds the -1 value set by the field initializer.
                newTaskConfig.OrderID = utils.getAvailableUserTaskOrderID();
            }

            // Status (Create New Task)
            if (newTaskConfig.Status == "Init") { newTaskConfig.Status = "Active"; };

            // Next Run
            newTaskConfig.NextRun = "-";

            // Basics... Name
            if (taskName.Text != "") {
                // Capitalises only the first character and leaves the rest as typed, so "backup
                // files" becomes "Backup files".
                newTaskConfig.Name = taskName.Text.Substring(0, 1).ToUpper() + taskName.Text.Substring(1);
            } else {
                // An empty name falls back to the ID, for example "Task 12" when the ID is 12.
                newTaskConfig.Name = "Task " + newTaskConfig.ID;
            }

            // IsChecked is a nullable bool, so only an explicit false gives "False"; true and an
            // unset state both give "True".
            if (triggerConditions.IsChecked == false)
            {
                newTaskConfig.TriggerConditions = "False";
            }
            else
            {
                newTaskConfig.TriggerConditions = "True";
            }

            // The activation checkbox decides the final Status, whatever the "Init" check above
            // produced.
            if (taskActivation.IsChecked == false)
            {
                newTaskConfig.Status = "Inactive";
            }
            else
            {
                newTaskConfig.Status = "Active";
            }

            if (taskDeactivateOnError.IsChecked == false)
            {
                newTaskConfig.DeactivateOnError = "False";
            }
            else
            {
                newTaskConfig.DeactivateOnError = "True";
            }

            // Delay on action execution
            if (taskActionDelay.Text != "")
            {
                int delaySeconds = 0;
                // Text that does not parse as a whole number, such as "5s" or "1.5", is dropped
                // and leaves the delay at 0 seconds.
                try {
                    delaySeconds = int.Parse(taskActionDelay.Text);
                }
                catch (Exception) { }
                newTaskConfig.DelayActionsAfterTriggerFire = delaySeconds;
            } else {
                newTaskConfig.DelayActionsAfterTriggerFire = 0;
            }

            // Expiry date
            if (taskExpiryDate.Text != "")
            {
                // The date box and the time control are combined. A time such as "14:30:00"
                // becomes 14 hours 30 minutes added to the parsed date, then formatted with the
                // current culture.
                try {
                    DateTime localDate = DateTime.Parse(taskExpiryDate.Text);
                    TimeSpan localTime = TimeSpan.ParseExact(taskExpiryTime.TextDate, "hh\\:mm\\:ss", CultureInfo.InvariantCulture);
                    newTaskConfig.ExpiryDateTime = localDate.Add(localTime).ToString();
                } catch (Exception) {
                    // A parse failure in either box clears the expiry instead of keeping a partial
                    // value.
                    newTaskConfig.ExpiryDateTime = "";
                }
            } else {
                newTaskConfig.ExpiryDateTime = "";
            }


            // Activation date 
            if (taskActivateDate.Text != "")
            {
                try {
                    DateTime localDate = DateTime.Parse(taskActivateDate.Text);
                    TimeSpan localTime = TimeSpan.ParseExact(taskActivateTime.TextDate, "hh\\:mm\\:ss", CultureInfo.InvariantCulture);
                    newTaskConfig.ActivationDateTime = localDate.Add(localTime).ToString();
                }
                catch (Exception)
                {
                    // A failed parse falls back to the current time, unlike the expiry, which
                    // falls back to an empty string.
                    newTaskConfig.ActivationDateTime = DateTime.Now.ToString();
                }
            } else {
                newTaskConfig.ActivationDateTime = DateTime.Now.ToString();
            }


            // Message
            newTaskConfig.StatusMessage = "-";
            // Nullable bool ToString gives "True" or "False", and an empty string when the
            // checkbox has no value.
            newTaskConfig.ExecutionType = taskExecutionType.IsChecked.ToString();

            // Update effective user name
            newTaskConfig.LastModified = Environment.UserName + " on " + DateTime.Now.ToString();

            // Make sure we have at least 1 action
            if (newTaskConfig.Methods.Count == 0)
            {
                // A task needs at least one action, so the window stays open and only this message
                // is shown.
                DialogContent uiMessageDialogContent = new DialogContent();
                uiMessageDialogContent.Header = "Task setup incomplete";
                uiMessageDialogContent.Subheader = "Please add at least one action to create a task";                
                // Switches to tab 0, which addItem treats as the action tab, so the user lands
                // where actions are added.
                taskTabs.SelectedIndex = 0;
                // The dialog opens inside the "taskWindowHost" DialogHost of this window; its
                // result is not used and the method returns once the dialog closes.
                var result = await DialogHost.Show(uiMessageDialogContent, "taskWindowHost"); // the result by close dialog command, a param will also be passed into dialog buttons
                return;
            }
            else
            {
                // A task with actions but no triggers gets a single "No trigger" entry with one
                // empty parameter. addItem removes this placeholder when a real trigger is added
                // later.
                if (newTaskConfig.Triggers.Count == 0)
                {
                    newTaskConfig.Triggers.Add(new Trigger());
                    newTaskConfig.Triggers[0].Type = "No trigger";
                    newTaskConfig.Triggers[0].Parameters = new System.Collections.ObjectModel.ObservableCollection<string>{""};
                }
            }

            // Close modal window frame
            this.Close();
        }

        /// <summary>
        /// Handler for the add button. It opens AddTrigger when tab 1 is selected and AddMethod on
        /// any other tab. A result that is null or fails validation is dropped. A valid result is
        /// appended to newTaskConfig and gets a card whose ID and row equal its new list index.
        /// </summary>
        private void addItem(object sender, EventArgs e)
        {

            // Trigger
            if (taskTabs.SelectedIndex == 1)
            {
                AddTrigger addTriggerWindow = new AddTrigger();
                addTriggerWindow.ShowDialog();
                // windowOut is read after ShowDialog returns; a null value is treated as a
                // cancelled dialog.
                Trigger tempTrigger = addTriggerWindow.windowOut;

                if (tempTrigger != null)
                {
                    if ( utils.validateTrigger(tempTrigger) )
                    {
                        // Trigger weekly also
                        if (tempTrigger.Type == "On time")
                        {
                            if (tempTrigger.Parameters[0] == "Weekly")
                            {
                                // For a weekly time trigger, Parameters[2] is passed through
                                // orderTimeTriggerWeekly and replaced by its result before the
                                // trigger is saved.
                                tempTrigger.Parameters[2] = utils.orderTimeTriggerWeekly(tempTrigger.Parameters[2]);
                            }
                        }

                        // A new trigger starts with no last-run time; editCard handles this field
                        // differently for task-chain triggers.
                        tempTrigger.LastRun = null;

                        // Save trigger
                        newTaskConfig.Triggers.Add(tempTrigger);

                        // Create Card
                        CardElement newElement = new CardElement();

                        // If a "No trigger" card was added already, remove it 
                        if (tempTrigger.Type != "No trigger")
                        {
                            // The new trigger is already in the list, so after a placeholder is
                            // removed the new trigger's index is still Triggers.Count - 1. For
                            // example, with ["No trigger", new], removing index 0 leaves [new],
                            // and the card gets ID "T0" and row 0.
                            for (int i = 0; i < newTaskConfig.Triggers.Count; i++)
                            {
                                if (newTaskConfig.Triggers[i].Type == "No trigger")
                                {
                                    // removeCard reads only the Tag of its sender, so a throwaway
                                    // Button tagged "T" plus the index is enough to reuse it.
                                    var fakeSender = new System.Windows.Controls.Button();
                                    fakeSender.Tag = "T" + i.ToString();
                                    // With uiDialog false, removeCard reaches no await, so it
                                    // finishes synchronously before the flag is restored and
                                    // before the next loop step.
                                    this.uiDialog = false;
                                    removeCard(fakeSender, null);
                                    this.uiDialog = true;
                                }
                            }
                        }


                        newElement.cardHeaderElement = tempTrigger.Type;
                        newElement.cardSubheaderElement = utils.getTriggerDescription(tempTrigger, "subheading");
                        newElement.cardIconElement = utils.getIconTriggers(tempTrigger.Type);
                        // Computed after any placeholder removal, so the ID matches the trigger's
                        // current list index.
                        newElement.cardID = "T" + (newTaskConfig.Triggers.Count - 1).ToString();
                        addCard(this.triggerCardGrid, newElement, (newTaskConfig.Triggers.Count - 1));

                        // The sample card is hidden once a real card exists; removeCard shows it
                        // again when the list becomes empty.
                        demoCardTriggers.Visibility = Visibility.Hidden;

                        // Scroll to bottom
                        this.triggerScroll.ScrollToEnd();
                    }
                }
            // Method
            } else
            {
                AddMethod addMethodWindow = new AddMethod();
                addMethodWindow.ShowDialog();
                Method tempMethod = addMethodWindow.windowOut;

                if (tempMethod != null)
                {

                    // Same flow as triggers, except that actions are numbered once there are two
                    // or more.
                    if (utils.validateMethod(tempMethod))
                    {
                        newTaskConfig.Methods.Add(tempMethod);
                        CardElement newElement = new CardElement();

                        // Add action numbers on front of it if we have multiple launchers
                        if (newTaskConfig.Methods.Count >= 2)
                        {
                            // New card
                            newElement.cardNumberTitle = " " + newTaskConfig.Methods.Count.ToString();

                            //Old Card write X
                            CardElement frontCard = (CardElement)((ContentPresenter)methodCardGrid.Children[1]).Content;
                            // The presenter's Content is set to null and then back to the same
                            // object, so it renders the changed title; assigning the same object
                            // again would not count as a change.
                            frontCard.cardNumberTitle = " 1";
                            ((ContentPresenter)methodCardGrid.Children[1]).Content = null;
                            ((ContentPresenter)methodCardGrid.Children[1]).Content = frontCard;
                        }

                        newElement.cardHeaderElement = utils.getSimplifiedMethodType(tempMethod);
                        newElement.cardSubheaderElement = utils.getMethodDescription(tempMethod, "");
                        newElement.cardIconElement = utils.getIconMethods(tempMethod.Type);
                        newElement.cardID = "M" + (newTaskConfig.Methods.Count - 1).ToString();

                        addCard(this.methodCardGrid, newElement, (newTaskConfig.Methods.Count - 1));

                        demoCardMethods.Visibility = Visibility.Hidden;

                        // Scroll to bottom
                        this.methodScroll.ScrollToEnd();
                    }
                }
            }
        }

        /// <summary>
        /// Handler for a card's copy button. Only method cards are copied: the clone from
        /// utils.cloneMethod is appended to the end of the list and gets a new card with the next
        /// number. A trigger tag leaves everything unchanged.
        /// </summary>
        private void cloneCard(object sender, EventArgs e)
        {
            string uiTag = ((Button)sender).Tag.ToString();
            // Tags look like "M3": the first character picks the list and the rest is the index,
            // here 3.
            int uiTagID = Int32.Parse(uiTag.Substring(1));

            // Method
            if (uiTag.Substring(0, 1) != "T")
            {
                // Setup new card, copy content over and display

                Method originalAction = newTaskConfig.Methods[uiTagID];
                Method clonedAction = utils.cloneMethod(originalAction);
                newTaskConfig.Methods.Add(clonedAction);
                CardElement newElement = new CardElement();
                newElement.cardNumberTitle =  " " + newTaskConfig.Methods.Count.ToString();
                // The header uses the original action, which has the same type as the clone, while
                // the subheader and icon come from the clone.
                newElement.cardHeaderElement = utils.getSimplifiedMethodType(originalAction);
                newElement.cardSubheaderElement = utils.getMethodDescription(clonedAction, "");
                newElement.cardIconElement = utils.getIconMethods(clonedAction.Type);
                newElement.cardID = "M" + (newTaskConfig.Methods.Count - 1).ToString();
                // A copied disabled action keeps its disabled look because the clone's Status is
                // checked.
                if (clonedAction.Status == "Inactive") { newElement.cardStatus = "Disabled"; ; }

                addCard(this.methodCardGrid, newElement, (newTaskConfig.Methods.Count - 1));

                // If we just added the second card update the 1st (the copied one) also to show numbering (Action 1)
                if (newTaskConfig.Methods.Count == 2)
                {
                    CardElement newElement2 = new CardElement();
                    newElement2.cardNumberTitle = " 1";
                    newElement2.cardHeaderElement = utils.getSimplifiedMethodType(originalAction);
                    newElement2.cardSubheaderElement = utils.getMethodDescription(originalAction, "");
                    newElement2.cardIconElement = utils.getIconMethods(originalAction.Type);
                    newElement2.cardID = "M" + 0;
                    if (originalAction.Status == "Inactive") { newElement2.cardStatus = "Disabled"; ; }

                    ((ContentPresenter)methodCardGrid.Children[1]).Content = newElement2;
                }

                this.methodScroll.ScrollToEnd();
            }
        }

        /// <summary>
        /// Handler for a card's edit button. It opens the matching dialog filled with the stored
        /// item; a valid result replaces the list entry at the same index and the card at
        /// Children[index + 1], so IDs and rows stay the same.
        /// </summary>
        private void editCard(object sender, EventArgs e)
        {
            string uiTag = ((Button)sender).Tag.ToString();
            int uiTagID = Int32.Parse(uiTag.Substring(1));

            // Trigger
            if (uiTag.Substring(0, 1) == "T")
            {
                Trigger actionTriggerEdit = newTaskConfig.Triggers[uiTagID];
                AddTrigger addTriggerWindow = new AddTrigger();
                // The dialog is filled from the stored trigger before ShowDialog, which blocks
                // until the user closes it.
                addTriggerWindow.updateUIExistingTriggers(actionTriggerEdit);
                addTriggerWindow.addTriggerButton.Content = "Update trigger";

                addTriggerWindow.ShowDialog();
                Trigger tempTrigger = addTriggerWindow.windowOut;

                if (tempTrigger != null)
                {
                    if (utils.validateTrigger(tempTrigger))
                    {
                        
                        // Trigger weekly also
                        if (tempTrigger.Type == "On time")
                        {
                            if (tempTrigger.Parameters[0] == "Weekly")
                            {
                                tempTrigger.Parameters[2] = utils.orderTimeTriggerWeekly(tempTrigger.Parameters[2]);
                            }
                        }

                        // If the trigger is "done/error", then for task activation we'll consider it active in system and display it as active
                        // I'll just put time as last fire

                        if ((tempTrigger.Type == "Another task done") || (tempTrigger.Type == "Another task error"))
                        {
                            tempTrigger.LastRun = DateTime.Now.ToString();
                        }
                        else
                        {
                            tempTrigger.LastRun = null;
                        }

                        // Save trigger
                        newTaskConfig.Triggers[uiTagID] = tempTrigger;

                        // Create Card
                        CardElement newElement = new CardElement();
                        newElement.cardHeaderElement = tempTrigger.Type;
                        newElement.cardSubheaderElement = utils.getTriggerDescription(tempTrigger, "subheading");
                        newElement.cardIconElement = utils.getIconTriggers(tempTrigger.Type);
                        newElement.cardID = "T" + (uiTagID).ToString();

                        // Update UI card
                        ((ContentPresenter)triggerCardGrid.Children[uiTagID + 1]).Content = newElement;

                    }
                }
            // Method
            }
            else
            {
                Method actionMethodEdit = newTaskConfig.Methods[uiTagID];

                AddMethod addMethodWindow = new AddMethod();
                addMethodWindow.addMethodButton.Content = "Update method";
                addMethodWindow.updateUIExistingMethods(actionMethodEdit);

                addMethodWindow.ShowDialog();
                Method tempMethod = addMethodWindow.windowOut;

                if (tempMethod != null)
                {

                    if (utils.validateMethod(tempMethod))
                    {
                        newTaskConfig.Methods[uiTagID]= tempMethod;

                        // Create Card
                        CardElement newElement = new CardElement();

                        // Add action numbers on front of it if we have multiple launchers
                        if (newTaskConfig.Methods.Count > 1)
                        {
                            newElement.cardNumberTitle =   " " + (uiTagID+1).ToString();
                        }

                        newElement.cardHeaderElement = utils.getSimplifiedMethodType(tempMethod);
                        // Edited and toggled cards pass "subheading" to getMethodDescription,
                        // while addItem, cloneCard and removeCard pass an empty string.
                        newElement.cardSubheaderElement = utils.getMethodDescription(tempMethod, "subheading");
                        newElement.cardIconElement = utils.getIconMethods(tempMethod.Type);
                        newElement.cardID = "M" + (uiTagID).ToString();
                        if (tempMethod.Status == "Inactive") { newElement.cardStatus = "Disabled"; ; }

                        // Update UI card
                        ((ContentPresenter)methodCardGrid.Children[uiTagID + 1]).Content = newElement;
                    }
                }
            }
        }

        /// <summary>
        /// Handler for a card's enable or disable button. For actions it flips Status between
        /// "Active" and "Inactive" and rebuilds the card in place; any Status other than "Inactive"
        /// becomes "Inactive". Trigger cards only read their entry and change nothing.
        /// </summary>
        public void enableDisableCard(object sender, EventArgs e)
        {
            Button resetButton = (Button)sender;
            string uiTag = ((Button)sender).Tag.ToString();
            int uiTagID = Int32.Parse(uiTag.Substring(1));

            Grid uiGrid;

            // Trigger
            if (uiTag.Substring(0, 1) == "T")
            {
                uiGrid = triggerCardGrid;
            }
            // Method
            else
            {
                uiGrid = methodCardGrid;
            }

            // Trigger
            if (uiTag.Substring(0, 1) == "T")
            {
                // nothing to do here, not planning on disabling triggers
                Trigger actionTriggerEdit = newTaskConfig.Triggers[uiTagID];

            }
            // Method
            else
            {
                // The Method is changed in place inside newTaskConfig, so the toggle is stored at
                // once and is not a copy.
                Method actionMethodEdit = newTaskConfig.Methods[uiTagID];

                // Toggle enable/disable
                if (actionMethodEdit.Status == "Inactive") { actionMethodEdit.Status = "Active"; ; } else { actionMethodEdit.Status = "Inactive"; };

                // Rebuild card
                CardElement newElement = new CardElement();
                if (newTaskConfig.Methods.Count > 1)
                {
                    newElement.cardNumberTitle = " " + (uiTagID + 1).ToString();
                }

                newElement.cardHeaderElement = utils.getSimplifiedMethodType(actionMethodEdit);
                newElement.cardSubheaderElement = utils.getMethodDescription(actionMethodEdit, "subheading");
                newElement.cardIconElement = utils.getIconMethods(actionMethodEdit.Type);
                newElement.cardID = "M" + (uiTagID).ToString();


                // Only the disabled state is set here; an enabled card keeps the CardElement
                // default.
                if (actionMethodEdit.Status == "Inactive") { newElement.cardStatus = "Disabled"; ; }
                ((ContentPresenter)uiGrid.Children[uiTagID + 1]).Content = newElement;
            }

        }

        /// <summary>
        /// Handler for a card's move-up button. It swaps an action with the one before it in the
        /// list and rebuilds both cards with numbers and IDs for their new positions. The first
        /// action, and any trigger, stays where it is.
        /// </summary>
        private void moveUpCard(object sender, EventArgs e)
        {

            string uiTag = ((Button)sender).Tag.ToString();
            int uiTagID = Int32.Parse(uiTag.Substring(1));

            Grid uiGrid;

            // Trigger
            if (uiTag.Substring(0, 1) == "T")
            {
                uiGrid = triggerCardGrid;

                // nothing to do here, no multiple triggers
                Trigger actionTriggerEdit = newTaskConfig.Triggers[uiTagID];

            }
            // Method
            else
            {
                uiGrid = methodCardGrid;

                Method actionMethodEdit = newTaskConfig.Methods[uiTagID];

                // Switch places if it's possible
                if (newTaskConfig.Methods.Count > 1 && uiTagID > 0)
                {
                    // Swap backend data
                    Method methodSwap = utils.cloneMethod(newTaskConfig.Methods[uiTagID - 1]);
                    // The entry that moves down is stored as a clone from utils.cloneMethod, and
                    // the moved action keeps its original object.
                    newTaskConfig.Methods[uiTagID - 1] = actionMethodEdit;
                    newTaskConfig.Methods[uiTagID] = methodSwap;

                    // Rebuild card
                    CardElement newElement = new CardElement();

                    // Example for tag "M2": the moved action is now index 1, so its card at
                    // Children[2] gets number " 2" and ID "M1".
                    newElement.cardNumberTitle = " " + (uiTagID).ToString();

                    newElement.cardHeaderElement = utils.getSimplifiedMethodType(actionMethodEdit);
                    newElement.cardSubheaderElement = utils.getMethodDescription(actionMethodEdit, "subheading");
                    newElement.cardIconElement = utils.getIconMethods(actionMethodEdit.Type);
                    newElement.cardID = "M" + (uiTagID - 1).ToString();

                    if (actionMethodEdit.Status == "Inactive") { newElement.cardStatus = "Disabled"; ; } else { newElement.cardStatus = "Enabled"; }

                    // Update UI with data from backend
                    ((ContentPresenter)uiGrid.Children[uiTagID]).Content = newElement;

                    // The displaced action takes index 2 of the example, so Children[3] gets
                    // number " 3" and ID "M2". Both card IDs must match the new list indices, or
                    // later button clicks would act on the wrong entry.
                    newElement = new CardElement();
                    newElement.cardNumberTitle = " " + (uiTagID + 1).ToString();
                    newElement.cardHeaderElement = utils.getSimplifiedMethodType(methodSwap);
                    newElement.cardSubheaderElement = utils.getMethodDescription(methodSwap, "subheading");
                    newElement.cardIconElement = utils.getIconMethods(methodSwap.Type);
                    newElement.cardID = "M" + (uiTagID).ToString();

                    if (methodSwap.Status == "Inactive") { newElement.cardStatus = "Disabled"; ; } else { newElement.cardStatus = "Enabled"; }

                    // Update UI with data from backend
                    ((ContentPresenter)uiGrid.Children[uiTagID + 1]).Content = newElement;

                }

            }

        }

        /// <summary>
        /// Handler for a card's move-down button, the mirror of moveUpCard: it swaps an action with
        /// the one after it and rebuilds both cards. The last action, and any trigger, stays where
        /// it is.
        /// </summary>
        private void moveDownCard(object sender, EventArgs e)
        {

            string uiTag = ((Button)sender).Tag.ToString();
            int uiTagID = Int32.Parse(uiTag.Substring(1));

            Grid uiGrid;

            // Trigger
            if (uiTag.Substring(0, 1) == "T")
            {
                uiGrid = triggerCardGrid;

                // nothing to do here, no multiple triggers
                Trigger actionTriggerEdit = newTaskConfig.Triggers[uiTagID];

            }
            // Method
            else
            {
                uiGrid = methodCardGrid;

                Method actionMethodEdit = newTaskConfig.Methods[uiTagID];

                // Switch places if it's possible
                if (newTaskConfig.Methods.Count > 1 && uiTagID < newTaskConfig.Methods.Count - 1)
                {

                    // Backend methods swap
                    Method methodSwap = utils.cloneMethod(newTaskConfig.Methods[uiTagID + 1]);
                    // The entry that moves up is stored as a clone from utils.cloneMethod, and the
                    // moved action keeps its original object.
                    newTaskConfig.Methods[uiTagID + 1] = actionMethodEdit;
                    newTaskConfig.Methods[uiTagID] = methodSwap;

                    // Rebuild card
                    CardElement newElement = new CardElement();

                    // Example for tag "M1" with three actions: the clone of the old index 2 now
                    // sits at index 1, so Children[2] gets " 2" and "M1", and the moved action
                    // goes to Children[3] with " 3" and "M2".
                    newElement.cardNumberTitle = " " + (uiTagID + 1).ToString();

                    newElement.cardHeaderElement = utils.getSimplifiedMethodType(methodSwap);
                    newElement.cardSubheaderElement = utils.getMethodDescription(methodSwap, "subheading");
                    newElement.cardIconElement = utils.getIconMethods(methodSwap.Type);
                    newElement.cardID = "M" + (uiTagID).ToString();
                    
                    if (methodSwap.Status == "Inactive") { newElement.cardStatus = "Disabled"; ; } else { newElement.cardStatus = "Enabled"; }

                    // Update UI with data from backend
                    ((ContentPresenter)uiGrid.Children[uiTagID + 1]).Content = newElement;

                    newElement = new CardElement();
                    newElement.cardNumberTitle = " " + (uiTagID+2).ToString();
                    newElement.cardHeaderElement = utils.getSimplifiedMethodType(actionMethodEdit);
                    newElement.cardSubheaderElement = utils.getMethodDescription(actionMethodEdit, "subheading");
                    newElement.cardIconElement = utils.getIconMethods(actionMethodEdit.Type);
                    newElement.cardID = "M" + (uiTagID + 1).ToString();

                    if (actionMethodEdit.Status == "Inactive") { newElement.cardStatus = "Disabled"; ; } else { newElement.cardStatus = "Enabled"; }

                    // Update UI with data from backend
                    ((ContentPresenter)uiGrid.Children[uiTagID + 2]).Content = newElement;

                }
            }
        }

        /// <summary>
        /// Handler for a card's delete button, also called directly by addItem. After confirmation
        /// it removes the card, its grid row and its list entry, then rewrites every remaining card
        /// of that kind so that card i again has ID i, row i and, for actions, number i + 1.
        /// </summary>
        private async void removeCard(object sender, RoutedEventArgs e)
        {

            // Confirm delete
            if (this.uiDialog)
            {
                // An OK given to an earlier message must not count as this confirmation.
                this.uiResponse = false;
                // The dialog opens in the "confirmWindowHost" DialogHost; its OK button runs
                // setUIResponse, and that flag, not the returned result, decides whether anything
                // is deleted.
                DialogContent newDialog = new DialogContent();
                newDialog.Header = "Delete selected item?";
                var result = await DialogHost.Show(newDialog, "confirmWindowHost"); // the result by close dialog command, a param will also be passed into dialog buttons
            } else
            {
                this.uiResponse = true;
            }

            if (this.uiResponse)
            {

                // The flag is cleared straight away so that this confirmation cannot be reused by
                // a later delete.
                this.uiResponse = false;

                string uiTag = ((Button)sender).Tag.ToString();
                int uiTagID = Int32.Parse(uiTag.Substring(1));

                Grid uiGrid;
                string cardType = uiTag.Substring(0, 1);

                // Trigger
                if (cardType == "T")
                {
                    uiGrid = triggerCardGrid;
                }
                // Method
                else
                {
                    uiGrid = methodCardGrid;
                }

                // The card is Children[index + 1] because child 0 is not a card. The row removed
                // is the one at the card's index, so the grid keeps one row per card.
                uiGrid.Children.RemoveAt(uiTagID + 1);
                uiGrid.RowDefinitions.RemoveAt(uiTagID);

            

                // Trigger
                if (cardType == "T")
                {
                    newTaskConfig.Triggers.RemoveAt(uiTagID);
                    if (newTaskConfig.Triggers.Count == 0) { demoCardTriggers.Visibility = Visibility.Visible; }
                }
                // Method
                else
                {
                    newTaskConfig.Methods.RemoveAt(uiTagID);
                    if (newTaskConfig.Methods.Count == 0) { demoCardMethods.Visibility = Visibility.Visible; }
                }

                if (cardType == "M")
                {
                    // Example with three actions where "M1" is removed: two remain, and the loop
                    // rewrites Children[1] and Children[2] as " 1"/"M0" in row 0 and " 2"/"M1" in
                    // row 1. With one action left, its number is cleared.
                    for (int i = 0; i < newTaskConfig.Methods.Count; i++)
                    {
                        CardElement newElement = new CardElement();

                        // Add action numbers on front of it if we have multiple launchers
                        if (newTaskConfig.Methods.Count > 1 && cardType == "M")
                        {
                            newElement.cardNumberTitle = " " + (i + 1).ToString();
                        }
                        else
                        {
                            newElement.cardNumberTitle = "";
                        }

                        newElement.cardHeaderElement = utils.getSimplifiedMethodType(newTaskConfig.Methods[i]);
                        newElement.cardSubheaderElement = utils.getMethodDescription(newTaskConfig.Methods[i], "");
                        newElement.cardIconElement = utils.getIconMethods(newTaskConfig.Methods[i].Type);
                        newElement.cardID = cardType + i.ToString();
                        if (newTaskConfig.Methods[i].Status == "Inactive") { newElement.cardStatus = "Disabled"; ; }

                        ((ContentPresenter)uiGrid.Children[i + 1]).Content = null;
                        ((ContentPresenter)uiGrid.Children[i + 1]).Content = newElement;
                        // Each remaining card moves up to row i and gets ID cardType + i, so later
                        // button clicks resolve to the right list index.
                        Grid.SetRow(uiGrid.Children[i + 1], i);
                    }

                } else {

                    // Triggers are rebuilt without numbers. When addItem calls this, its new
                    // trigger is already in the list but has no card yet, so its Children[i + 1]
                    // can be out of range; the catch skips that index.
                    for (int i = 0; i < newTaskConfig.Triggers.Count; i++)
                    {
                        CardElement newElement = new CardElement();
                        newElement.cardNumberTitle = "";
                        newElement.cardHeaderElement = newTaskConfig.Triggers[i].Type;
                        newElement.cardSubheaderElement = utils.getTriggerDescription(newTaskConfig.Triggers[i], "subheading");
                        newElement.cardIconElement = utils.getIconTriggers(newTaskConfig.Triggers[i].Type);
                        newElement.cardID = cardType + i.ToString();

                        try
                        {
                            ((ContentPresenter)uiGrid.Children[i + 1]).Content = null;
                            ((ContentPresenter)uiGrid.Children[i + 1]).Content = newElement;
                            Grid.SetRow(uiGrid.Children[i + 1], i);
                        } catch (Exception) {
                        }
                        
                    }
                }


            }



        }

        /// <summary>
        /// Appends a card and a row for each action and then each trigger in newTaskConfig,
        /// numbering actions only when there is more than one. It relies on addCard appending, so
        /// it places card i at Children[i + 1] only when each grid holds just its first child.
        /// </summary>
        private void redrawCards()
        {
            // Redraw method cards
            for (int i = 0; i < newTaskConfig.Methods.Count; i++)
            {
                CardElement newElement = new CardElement();

                // Add action numbers on front of it if we have multiple launchers
                if (newTaskConfig.Methods.Count > 1)
                {
                    newElement.cardNumberTitle = " " + (i + 1).ToString();
                }

                newElement.cardHeaderElement = utils.getSimplifiedMethodType(newTaskConfig.Methods[i]);
                newElement.cardSubheaderElement = utils.getMethodDescription(newTaskConfig.Methods[i], "subheading");
                newElement.cardIconElement = utils.getIconMethods(newTaskConfig.Methods[i].Type);
                newElement.cardID = "M" + (i).ToString();
                if (newTaskConfig.Methods[i].Status == "Inactive") { newElement.cardStatus = "Disabled"; ; }

                addCard(this.methodCardGrid, newElement, (i));

            }

            // Redraw triggers cards
            for (int i = 0; i < newTaskConfig.Triggers.Count; i++)
            {
                CardElement newElement = new CardElement();
                newElement.cardHeaderElement = newTaskConfig.Triggers[i].Type;
                newElement.cardSubheaderElement = utils.getTriggerDescription(newTaskConfig.Triggers[i], "subheading");
                newElement.cardIconElement = utils.getIconTriggers(newTaskConfig.Triggers[i].Type);
                newElement.cardID = "T" + (i).ToString();
                addCard(this.triggerCardGrid, newElement, (i));
            }

        }

        /// <summary>
        /// OK handler for the confirmation dialog. It closes the open DialogHost dialog and sets
        /// uiResponse, which removeCard reads after its await.
        /// </summary>
        private void setUIResponse(object sender, RoutedEventArgs e)
        {
            DialogHost.CloseDialogCommand.Execute(null, null);
            this.uiResponse = true;
        }

        private void tabChange(object sender, SelectionChangedEventArgs e)
        {
            // addCardButton can still be null if SelectionChanged fires while InitializeComponent
            // is building the tabs, before the field is connected.
            if (this.addCardButton != null)
            {
                switch (this.taskTabs.SelectedIndex)
                {
                    // No cards to add on the settings tab
                    case 2:
                        // Tab 2 holds the task settings; the add button is shown on tabs 0 and 1,
                        // which addItem uses for actions and triggers.
                        this.addCardButton.Visibility = Visibility.Hidden;
                        break;

                    // Action and trigger tabs
                    default:

                        this.addCardButton.Visibility = Visibility.Visible;

                        break;

                }
            }
        }

        /// <summary>
        /// Cancel handler. It swaps in a blank config with an ID of -1 and empty lists before
        /// closing, so windowOut no longer returns the partly built task.
        /// </summary>
        private void windowClose(object sender, RoutedEventArgs e)
        {
            // Clear old config if new created window is discarded
            newTaskConfig = new TaskConfig { ID = -1, Triggers = new List<Trigger>(), Methods = new List<Method>(), Status = "Init", LastRun = "-" };

            //Close window
            this.Close();
        }

    }
}
