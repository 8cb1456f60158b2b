/*
 * Backs a dialog in which the user builds one task configuration from action cards, trigger cards
 * and general settings, and hands it back through windowOut. Action and trigger cards track the
 * Methods and Triggers lists of newTaskConfig. Each card's ID is a letter (M or T) plus its list
 * index, and the card sits at grid child index plus one because child 0 is a static demo card.
 * addItem, editCard, cloneCard, the move handlers and removeCard open the AddAction or AddTrigger
 * dialogs or change the lists, then rebuild the affected cards so numbers and IDs match the lists
 * again. addTask copies the form into the configuration, refuses to finish while no action exists,
 * and closes; windowClose instead resets the configuration before closing.
 */
using Dragablz;
using MaterialDesignThemes.Wpf;
using System;
using System.Collections.Generic;
using System.Management;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Xml.Serialization;
using WF = System.Windows.Forms;
using CalvaRex;

namespace tasker
{
    public partial class AddTaskNew : Window
    {

        /// <summary>
        /// Helper used by the handlers here for free IDs, validation, cloning, and the card text
        /// and icons.
        /// </summary>
        UtilLibrary utils = new UtilLibrary();

        /// <summary>
        /// Any left press that reaches the window starts a drag, so the dialog can be moved by
        /// grabbing its body; DragMove needs the left button held, which this event guarantees.
        /// </summary>
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            DragMove();
        }

        /// <summary>
        /// Gives the caller the live newTaskConfig object. After addTask it is the filled task;
        /// after windowClose it is the freshly reset one with ID -1 and status Init.
        /// </summary>
        public TaskConfig windowOut
        {
            get { return this.newTaskConfig; }
        }

        /// <summary>
        /// ID and OrderID of -1 and status Init are markers that addTask replaces with real values.
        /// The two lists start empty and are filled card by card, and addTask closes only once
        /// Methods has at least one entry.
        /// </summary>
        public TaskConfig newTaskConfig = new TaskConfig {
            ID = -1,
            OrderID = -1,
            Triggers = new List<Trigger>(),
            Methods = new List<Method>(),
            Status = "Init",
            LastRun = "-"
            // Error and StatusMessage  are empty at this step
        };

        
        List<MethodTriggerItem> items = new List<MethodTriggerItem>();


        public AddTaskNew()
        {

            //turn off selectbox animations
            MaterialDesignThemes.Wpf.Transitions.TransitionAssist.SetDisableTransitions(this, true);

            InitializeComponent();

            // Manual startup location is what makes the Left and Top below take effect: the dialog
            // opens 40 pixels right of and 80 below the main window's top-left corner.
            this.WindowStartupLocation = System.Windows.WindowStartupLocation.Manual;
            this.Left = Application.Current.MainWindow.Left + 40;
            this.Top = Application.Current.MainWindow.Top + 80;

        }

        /// <summary>
        /// Wraps a CardElement in a ContentPresenter that uses the cardUI template, adds a fixed
        /// 105-pixel row and appends the presenter as the last grid child at cardGridRow. Callers
        /// pass the list index as the row, so card i is child i+1 (after the demo card) but row i;
        /// the third action, for example, is child 3 in row 2.
        /// </summary>
        public void addCard(Grid cardGrid, CardElement newCardContent, int cardGridRow)
        {

            ContentPresenter cp = new ContentPresenter();
            cp.ContentTemplate = this.FindResource("cardUI") as DataTemplate;
            cp.Content = newCardContent;

            RowDefinition rd = new RowDefinition();
            rd.Height = new GridLength(105, GridUnitType.Pixel);
            cardGrid.RowDefinitions.Add(rd);

            cardGrid.Children.Add(cp);
            Grid.SetRow(cp, cardGridRow);

        }


        /// <summary>
        /// Runs when the user confirms the task. It writes every form setting into newTaskConfig
        /// first. Then it either shows a dialog and stays open when no action exists, or adds a
        /// placeholder trigger if needed and closes. A refused submit therefore leaves the fields
        /// already set.
        /// </summary>
        public async void addTask(object sender, RoutedEventArgs e)
        {

            #region Error checks and assignments

            // ID and OrderID are fetched only while still -1, so a second submit after the
            // no-action dialog keeps the IDs already taken.
            if (newTaskConfig.ID == -1)
            {
                newTaskConfig.ID = utils.getAvailableUserTaskID();
            }

            if (newTaskConfig.OrderID == -1)
            {
                newTaskConfig.OrderID = utils.getAvailableUserTaskOrderID();
            }

            if (newTaskConfig.Status == "Init")
            {
                newTaskConfig.Status = "Active";
            }

            newTaskConfig.NextRun = "-";


            // An empty name becomes Task plus the ID, such as Task 12. Otherwise only the first
            // letter is upper-cased, so backup files becomes Backup files.
            if (taskName.Text != "")
            {
                newTaskConfig.Name = taskName.Text.Substring(0, 1).ToUpper() + taskName.Text.Substring(1);
            }
            else
            {
                newTaskConfig.Name = "Task " + newTaskConfig.ID;
            }

            // Flags are stored as the strings True and False. IsChecked is a nullable bool, so
            // only an explicit false gives False; an indeterminate (null) box counts as True here
            // and in the checks below.
            if (triggerConditions.IsChecked == false)
            {
                newTaskConfig.TriggerConditions = "False";
            }
            else
            {
                newTaskConfig.TriggerConditions = "True";
            }

            // This overrides the Init-to-Active step above: the activation switch alone decides
            // the final status.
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

            // A delay that does not parse as an integer, such as 5s, silently becomes 0, the same
            // as an empty box; 30 gives 30.
            if (taskActionDelay.Text != "")
            {
                int d = 0;
                try
                {
                    d = Int32.Parse(taskActionDelay.Text);
                }
                catch (Exception)
                {
                }
                newTaskConfig.DelayActionsAfterTriggerFire = d;
            }
            else
            {
                newTaskConfig.DelayActionsAfterTriggerFire = 0;
            }

            // The expiry is the picked date plus a time that must read exactly hh:mm:ss in
            // invariant culture; 08:30:00, for example, adds eight and a half hours to the parsed
            // date. Any parse failure clears the expiry instead of stopping the submit.
            if (taskExpiryDate.Text != "")
            {
                try
                {
                    DateTime ed = DateTime.Parse(taskExpiryDate.Text);
                    TimeSpan et = TimeSpan.ParseExact(taskExpiryTime.TextDate, "hh\\:mm\\:ss", System.Globalization.CultureInfo.InvariantCulture);
                    newTaskConfig.ExpiryDateTime = (ed + et).ToString();
                }
                catch (Exception)
                {
                    newTaskConfig.ExpiryDateTime = "";
                }
            }
            else
            {
                newTaskConfig.ExpiryDateTime = "";
            }

            // Activation is built the same way as expiry, but an empty or unparsable value falls
            // back to the current moment, so the task counts as active from now.
            if (taskActivateDate.Text != "")
            {
                try
                {
                    DateTime sd = DateTime.Parse(taskActivateDate.Text);
                    TimeSpan st = TimeSpan.ParseExact(taskActivateTime.TextDate, "hh\\:mm\\:ss", System.Globalization.CultureInfo.InvariantCulture);
                    newTaskConfig.ActivationDateTime = (sd + st).ToString();
                }
                catch (Exception)
                {
                    newTaskConfig.ActivationDateTime = DateTime.Now.ToString();
                }
            }
            else
            {
                newTaskConfig.ActivationDateTime = DateTime.Now.ToString();
            }

            newTaskConfig.StatusMessage = "-";

            #endregion Errer checks and assignments

            // Nullable bool ToString gives True, False, or an empty string when the box is
            // indeterminate.
            newTaskConfig.ExecutionType = taskExecutionType.IsChecked.ToString();
            // Records who last changed the task as the current Windows user name followed by the
            // local time.
            newTaskConfig.LastModified = Environment.UserName + " on " + DateTime.Now.ToString();

            //if task is being added and it doesn't contain any actions - prevent submit and focus on actions
            if (newTaskConfig.Methods.Count == 0)
            {

                //dialog host with content
                var dialog = new DialogContent
                {
                    Header = "Task setup incomplete",
                    Subheader = "Please add at least one action to create a task"
                };

                // Tab 0 holds the action cards, so switching to it shows the user where to add
                // one.
                taskTabs.SelectedIndex = 0;

                // The dialog appears in the DialogHost named taskWindowHost. Awaiting it keeps
                // this window open until the user dismisses it; its result is not used.
                var result = await DialogHost.Show(dialog, "taskWindowHost");

                return;

            }

            //if trigger cards list is empty, create the 'no trigger' placeholder trigger
            if (newTaskConfig.Triggers.Count == 0)
            {
                newTaskConfig.Triggers.Add(new Trigger());
                newTaskConfig.Triggers[0].Type = "No trigger";
                newTaskConfig.Triggers[0].Parameters =  new System.Collections.ObjectModel.ObservableCollection<string>() { "" };
            }


            //all done
            this.Close();

        }

        /// <summary>
        /// Handles the add button for whichever tab is open: tab 1 adds a trigger and any other tab
        /// adds an action (tabChange hides the button on tab 2). Each branch opens its dialog
        /// modally and ignores a null result or one that fails validation. Otherwise it appends the
        /// item to its list and builds a card whose ID and grid row are the new list index.
        /// </summary>
        private void addItem(object sender, EventArgs e)
        {

            CardElement cardContent = new CardElement();

            //setup Trigger cards
            if (taskTabs.SelectedIndex == 1)
            {

                var w = new AddTrigger();
                w.ShowDialog();

                // windowOut is read after the modal ShowDialog returns; null means the dialog
                // produced no trigger.
                Trigger triggerResult = w.windowOut;

                if (triggerResult != null)
                {

                    if (utils.validateTrigger(triggerResult) == false)
                        return;

                    //if 'On time' = Weekly, then make sure time array is ordered
                    if(triggerResult.Type == "On time" && triggerResult.Parameters[0] == "Weekly")
                    {
                        triggerResult.Parameters[2] = utils.orderTimeTriggerWeekly(triggerResult.Parameters[2]);
                    }

                    triggerResult.LastRun = null;

                    // Adding a real trigger drops any No trigger placeholder. removeCard is called
                    // with a throwaway button whose Tag names the placeholder, so the card, the
                    // grid row and the list entry all go through the same removal path.
                    if (triggerResult.Type != "No trigger")
                    {
                        for (var i = 0; i < newTaskConfig.Triggers.Count; i++)
                        {
                            if (newTaskConfig.Triggers[i].Type == "No trigger")
                            {

                                Button placeholderButton = new Button();
                                placeholderButton.Tag = "T" + i;
                                removeCard(placeholderButton, null);

                            }
                        }
                    }
                    newTaskConfig.Triggers.Add(triggerResult);

                    cardContent.cardHeaderElement = triggerResult.Type;
                    cardContent.cardSubheaderElement = utils.getTriggerDescription(triggerResult, "subheading");
                    cardContent.cardIconElement = utils.getIconTriggers(triggerResult.Type);
                    // The ID is the index the trigger just took, so the third trigger gets T2. The
                    // remove, edit and move handlers parse it back from the card button's Tag.
                    cardContent.cardID = "T" + (newTaskConfig.Triggers.Count - 1);

                    addCard(triggerCardGrid, cardContent, newTaskConfig.Triggers.Count - 1);

                    // With at least one card present the demo card is hidden; removeCard shows it
                    // again when the list empties.
                    demoCardTriggers.Visibility = System.Windows.Visibility.Hidden;
                    triggerScroll.ScrollToEnd();

                }

            }
            else //setup Method cards
            {

                var w = new AddAction();
                w.ShowDialog();

                Method m = w.windowOut;

                if (m != null)
                {

                    if (utils.validateMethod(m) == false)
                        return;

                    newTaskConfig.Methods.Add(m);

                    //more than one method - number the cards
                    if (newTaskConfig.Methods.Count >= 2)
                    {
                        // From the second action on, the new card shows its position. The first
                        // card, which was unnumbered while alone, is given 1; it is child 1
                        // because child 0 is the demo card.
                        cardContent.cardNumberTitle = " " + newTaskConfig.Methods.Count;

                        //update the counter of the first card (which already exists)
                        CardElement temp = (CardElement)((ContentPresenter)methodCardGrid.Children[1]).Content;
                        // Setting Content to null and then back to the same object forces the
                        // presenter to re-apply the template. Assigning the same instance again
                        // would not register as a change, so the new number would not show.
                        temp.cardNumberTitle = " 1";

                        ((ContentPresenter)methodCardGrid.Children[1]).Content = null;
                        ((ContentPresenter)methodCardGrid.Children[1]).Content = temp;

                    }


                    cardContent.cardHeaderElement = utils.getSimplifiedMethodType(m);
                    cardContent.cardSubheaderElement = utils.getMethodDescription(m, "");
                    cardContent.cardIconElement = utils.getIconMethods(m.Type);
                    cardContent.cardID = "M" + (newTaskConfig.Methods.Count - 1);

                    addCard(methodCardGrid, cardContent, newTaskConfig.Methods.Count - 1);

                    demoCardMethods.Visibility = System.Windows.Visibility.Hidden;
                    methodScroll.ScrollToEnd();

                }

            }

        }

        /// <summary>
        /// Duplicates an action card: the method is copied with utils.cloneMethod and appended as
        /// the last action with its own card. For a Tag starting with T the handler does nothing,
        /// so trigger cards are not cloned.
        /// </summary>
        private void cloneCard(object sender, EventArgs e)
        {

            string cardOrderID = ((Button)sender).Tag.ToString();

            string cardType = cardOrderID.Substring(0, 1);
            int cardOrder = Int32.Parse(cardOrderID.Substring(1));

            if (cardType != "T")
            {

                Method cardMethodBase = newTaskConfig.Methods[cardOrder];
                Method cardMethodClone = utils.cloneMethod(cardMethodBase);

                //if everything is ok, just add the card
                newTaskConfig.Methods.Add(cardMethodClone);

                CardElement cardContent = new CardElement();
                cardContent.cardNumberTitle = " " + newTaskConfig.Methods.Count;
                // The header comes from the source method and the other card fields from the copy.
                cardContent.cardHeaderElement = utils.getSimplifiedMethodType(cardMethodBase);
                cardContent.cardSubheaderElement = utils.getMethodDescription(cardMethodClone, "");
                cardContent.cardIconElement = utils.getIconMethods(cardMethodClone.Type);
                cardContent.cardID = "M" + (newTaskConfig.Methods.Count - 1);

                addCard(methodCardGrid, cardContent, newTaskConfig.Methods.Count - 1);

                //first card clone - update the first number card
                if (newTaskConfig.Methods.Count == 2)
                {

                    // With one action before cloning, the source must be index 0, so the first
                    // card can be rebuilt from it with number 1 and ID M0.
                    CardElement cardContentBefore = new CardElement();
                    cardContentBefore.cardNumberTitle = " 1";
                    cardContentBefore.cardHeaderElement = utils.getSimplifiedMethodType(cardMethodBase);
                    cardContentBefore.cardSubheaderElement = utils.getMethodDescription(cardMethodBase, "");
                    cardContentBefore.cardIconElement = utils.getIconMethods(cardMethodBase.Type);
                    cardContentBefore.cardID = "M0";

                    ((ContentPresenter)methodCardGrid.Children[1]).Content = cardContentBefore;

                }


                methodScroll.ScrollToEnd();

            }

        }

        /// <summary>
        /// Reopens the trigger or action dialog pre-filled with the card's item. On a valid
        /// non-null result it replaces the list entry at the same index and swaps a new card into
        /// child index plus one, keeping the ID and position.
        /// </summary>
        private void editCard(object sender, EventArgs e)
        {

            string cardOrderID = ((Button)sender).Tag.ToString();

            string cardType = cardOrderID.Substring(0, 1);
            int cardOrder = Int32.Parse(cardOrderID.Substring(1));

            CardElement cardContent = new CardElement();

            if (cardType == "T")
            {

                Trigger cardTriggerBase = newTaskConfig.Triggers[cardOrder];

                AddTrigger w = new AddTrigger();
                w.updateUIExistingTriggers(cardTriggerBase);
                w.addTriggerButton.Content = "Update trigger";

                w.ShowDialog();

                Trigger triggerResult = w.windowOut;

                if (triggerResult != null)
                {

                    if (utils.validateTrigger(triggerResult) == false)
                        return;

                    //if 'On time' = Weekly, then make sure time array is ordered
                    if (triggerResult.Type == "On time" && triggerResult.Parameters[0] == "Weekly")
                    {
                        triggerResult.Parameters[2] = utils.orderTimeTriggerWeekly(triggerResult.Parameters[2]);
                    }

                    // Triggers that react to another task get the current time as LastRun on each
                    // edit; every other type is cleared to null.
                    if ((triggerResult.Type == "Another task done" || triggerResult.Type == "Another task error"))
                    {
                        triggerResult.LastRun = DateTime.Now.ToString();
                    }
                    else
                    {
                        triggerResult.LastRun = null;
                    }

                    newTaskConfig.Triggers[cardOrder] = triggerResult;

                    cardContent.cardHeaderElement = triggerResult.Type;
                    cardContent.cardSubheaderElement = utils.getTriggerDescription(triggerResult, "subheading");
                    cardContent.cardIconElement = utils.getIconTriggers(triggerResult.Type);
                    cardContent.cardID = "T" + cardOrder;

                    ((ContentPresenter)triggerCardGrid.Children[cardOrder + 1]).Content = cardContent;

                }

            }
            else
            {
                Method cardMethodBase = newTaskConfig.Methods[cardOrder];

   
                var w = new AddAction();
                w.addMethodButton.Content = "Update method";

                w.updateUIExistingMethods(cardMethodBase);

                w.ShowDialog();

                Method m = w.windowOut;

                if (m != null)
                {

                    if (utils.validateMethod(m) == false)
                        return;

                    newTaskConfig.Methods[cardOrder] = m;

                    // A lone action stays unnumbered; otherwise the title is the 1-based position,
                    // so index 2 shows 3.
                    if (newTaskConfig.Methods.Count > 1)
                    {
                        cardContent.cardNumberTitle = " " + (cardOrder+1);
                    }

                    cardContent.cardHeaderElement = utils.getSimplifiedMethodType(m);
                    cardContent.cardSubheaderElement = utils.getMethodDescription(m, "subheading");
                    cardContent.cardIconElement = utils.getIconMethods(m.Type);
                    cardContent.cardID = "M" + cardOrder;

                    ((ContentPresenter)methodCardGrid.Children[cardOrder + 1]).Content = cardContent;

                }

            }

        }

        /// <summary>
        /// Swaps an action with the one before it and rebuilds both cards; for a T card it returns
        /// without change, so triggers cannot be moved. For cardOrder 2 the actions at 1 and 2
        /// trade places. Child 2 (row 1) gets the moved action as number 2 with ID M1, and child 3
        /// gets the other as number 3 with ID M2.
        /// </summary>
        private void moveUpCard(object sender, EventArgs e)
        {

            string cardOrderID = ((Button)sender).Tag.ToString();

            string cardType = cardOrderID.Substring(0, 1);
            int cardOrder = Int32.Parse(cardOrderID.Substring(1));


            if (cardType == "T")
            {
                Trigger cardTrigger = newTaskConfig.Triggers[cardOrder];
            
                return;

            }

            Method cardMethod = newTaskConfig.Methods[cardOrder];

            //ignore if this is the first method
            if (newTaskConfig.Methods.Count > 1 && cardOrder > 0)
            {

                // The neighbour is stored as a copy made by utils.cloneMethod, while the moved
                // method keeps its own instance.
                Method cardMethodBefore = utils.cloneMethod(newTaskConfig.Methods[cardOrder - 1]);

                //swap cards
                newTaskConfig.Methods[cardOrder - 1] = cardMethod;
                newTaskConfig.Methods[cardOrder] = cardMethodBefore;

                CardElement cardContent = new CardElement();
                cardContent.cardNumberTitle = " " + cardOrder;
                cardContent.cardHeaderElement = utils.getSimplifiedMethodType(cardMethod);
                cardContent.cardSubheaderElement = utils.getMethodDescription(cardMethod, "subheading");
                cardContent.cardIconElement = utils.getIconMethods(cardMethod.Type);
                cardContent.cardID = "M" + (cardOrder - 1);
                ((ContentPresenter)methodCardGrid.Children[cardOrder]).Content = cardContent;

                cardContent = new CardElement();
                cardContent.cardNumberTitle = " " + (cardOrder + 1);
                cardContent.cardHeaderElement = utils.getSimplifiedMethodType(cardMethodBefore);
                cardContent.cardSubheaderElement = utils.getMethodDescription(cardMethodBefore, "subheading");
                cardContent.cardIconElement = utils.getIconMethods(cardMethodBefore.Type);
                cardContent.cardID = "M" + cardOrder;
                ((ContentPresenter)methodCardGrid.Children[cardOrder + 1]).Content = cardContent;

            }

        }

        /// <summary>
        /// Moves an action one place toward the end of the list, the mirror of moveUpCard. For
        /// cardOrder 0 of three actions, child 1 gets the former second action as number 1 with ID
        /// M0, and child 2 gets the moved one as number 2 with ID M1. The last card is left alone.
        /// </summary>
        private void moveDownCard(object sender, EventArgs e)
        {

            string cardOrderID = ((Button)sender).Tag.ToString();
            string cardType = cardOrderID.Substring(0, 1);
            int cardOrder =  Int32.Parse(cardOrderID.Substring(1));


            if (cardType == "T")
            {
                Trigger cardTrigger = newTaskConfig.Triggers[cardOrder];

                return;
            }
            Method cardMethod = newTaskConfig.Methods[cardOrder];


            //ignore if this is the last method or the only method
            if (newTaskConfig.Methods.Count > 1 && cardOrder < newTaskConfig.Methods.Count-1)
            {

                //swap cards
                Method cardMethodAfter = utils.cloneMethod(newTaskConfig.Methods[cardOrder + 1]);

                newTaskConfig.Methods[cardOrder + 1] = cardMethod;
                newTaskConfig.Methods[cardOrder] = cardMethodAfter;

                CardElement cardContent = new CardElement();
                cardContent.cardNumberTitle = " " + (cardOrder + 1);
                cardContent.cardHeaderElement = utils.getSimplifiedMethodType(cardMethodAfter);
                cardContent.cardSubheaderElement = utils.getMethodDescription(cardMethodAfter, "subheading");
                cardContent.cardIconElement = utils.getIconMethods(cardMethodAfter.Type);
                cardContent.cardID = "M" + cardOrder;
                ((ContentPresenter)methodCardGrid.Children[cardOrder + 1]).Content = cardContent;

                cardContent = new CardElement();
                cardContent.cardNumberTitle = " " + (cardOrder + 2);
                cardContent.cardHeaderElement = utils.getSimplifiedMethodType(cardMethod);
                cardContent.cardSubheaderElement = utils.getMethodDescription(cardMethod, "subheading");
                cardContent.cardIconElement = utils.getIconMethods(cardMethod.Type);
                cardContent.cardID = "M" + (cardOrder + 1);
                ((ContentPresenter)methodCardGrid.Children[(cardOrder + 2)]).Content = cardContent;

            }

        }

        /// <summary>
        /// Deletes the card named by the sender's Tag. For M1, the grid child and row definition at
        /// index 2 go together with list entry 1, so cards and lists stay aligned. Every remaining
        /// card of that kind is then rebuilt so its ID, number and row equal its new index;
        /// otherwise later cards would keep stale IDs and their buttons would act on the wrong
        /// entry.
        /// </summary>
        private void removeCard(object sender, RoutedEventArgs e)
        {

            string cardOrderID = ((Button)sender).Tag.ToString();
            int cardOrder = Int32.Parse(cardOrderID.Substring(1));
            string cardType = cardOrderID.Substring(0, 1);

            Grid cardGrid;

            if (cardType == "T")
            {
                cardGrid = triggerCardGrid;
            }
            else
            {
                cardGrid = methodCardGrid;
            }


            //first child is a staic demo card
            cardGrid.Children.RemoveAt(cardOrder + 1);
            // Removing one row definition per card keeps the row count in step with addCard, which
            // adds one per card.
            cardGrid.RowDefinitions.RemoveAt(cardOrder + 1);

            if (cardType == "T")
            {
                newTaskConfig.Triggers.RemoveAt(cardOrder);
            }
            else
            {
                newTaskConfig.Methods.RemoveAt(cardOrder);
            }


            if (cardType == "T")
            {
                if (newTaskConfig.Triggers.Count == 0)
                {
                    demoCardTriggers.Visibility = System.Windows.Visibility.Visible;
                }
            }
            else
            {
                if (newTaskConfig.Methods.Count == 0)
                {
                    demoCardMethods.Visibility = System.Windows.Visibility.Visible;
                }
            }

            

            //update card ID and order visuals
            if (cardType == "M")
            {
                for (int i = 0; i < newTaskConfig.Methods.Count; i++)
                {

                    CardElement cardContent = new CardElement();

                    // Numbers appear only while more than one action remains, so removing one of
                    // two leaves the survivor unnumbered. Content is cleared before reassignment
                    // so the template refreshes.
                    if (newTaskConfig.Methods.Count > 1 && cardType == "M")
                    {
                        cardContent.cardNumberTitle = " " + (i + 1);
                    }
                    else
                    {
                        cardContent.cardNumberTitle = "";
                    }

                    cardContent.cardHeaderElement = utils.getSimplifiedMethodType(newTaskConfig.Methods[i]);
                    cardContent.cardSubheaderElement = utils.getMethodDescription(newTaskConfig.Methods[i], "");
                    cardContent.cardIconElement = utils.getIconMethods(newTaskConfig.Methods[i].Type);
                    cardContent.cardID = cardType + i;

                    ((ContentPresenter)cardGrid.Children[i + 1]).Content = null;
                    ((ContentPresenter)cardGrid.Children[i + 1]).Content = cardContent;
                    // Cards after the removed one move up a row; the card that was in row 2 moves
                    // to row 1.
                    Grid.SetRow(cardGrid.Children[i + 1], i);

                }
            }
            else
            {
                for (int i = 0; i < newTaskConfig.Triggers.Count; i++)
                {

                    CardElement cardContent = new CardElement();

                    // Trigger cards are never numbered.
                    cardContent.cardNumberTitle = "";

                    cardContent.cardHeaderElement = newTaskConfig.Triggers[i].Type;
                    cardContent.cardSubheaderElement = utils.getTriggerDescription(newTaskConfig.Triggers[i], "subheading");
                    cardContent.cardIconElement = utils.getIconTriggers(newTaskConfig.Triggers[i].Type);
                    cardContent.cardID = cardType + i;

                    ((ContentPresenter)cardGrid.Children[i + 1]).Content = null;
                    ((ContentPresenter)cardGrid.Children[i + 1]).Content = cardContent;
                    Grid.SetRow(cardGrid.Children[i + 1], i);

                }
            }



        }

        /// <summary>
        /// Builds a card for every action and trigger in newTaskConfig, using the same ID, number
        /// and row rules as the other handlers. Cards are appended through addCard, so the grids
        /// should hold only the demo card beforehand.
        /// </summary>
        private void redrawCards()
        {

            for (int i = 0; i < newTaskConfig.Methods.Count; i++)
            {
                CardElement cardContent = new CardElement();

                if (newTaskConfig.Methods.Count > 1)
                {
                    cardContent.cardNumberTitle = " " + (i + 1);
                }

                cardContent.cardHeaderElement = utils.getSimplifiedMethodType(newTaskConfig.Methods[i]);
                cardContent.cardSubheaderElement = utils.getMethodDescription(newTaskConfig.Methods[i], "subheading");
                cardContent.cardIconElement = utils.getIconMethods(newTaskConfig.Methods[i].Type);
                cardContent.cardID = "M" + i;

                this.addCard(methodCardGrid, cardContent, i);

            }


            for (int i = 0; i < newTaskConfig.Triggers.Count; i++)
            {

                CardElement cardContent = new CardElement();

                cardContent.cardHeaderElement = newTaskConfig.Triggers[i].Type;
                cardContent.cardSubheaderElement = utils.getTriggerDescription(newTaskConfig.Triggers[i], "subheading");
                cardContent.cardIconElement = utils.getIconTriggers(newTaskConfig.Triggers[i].Type);
                cardContent.cardID = "T" + i;

                this.addCard(triggerCardGrid, cardContent, i);

            }

        }

        /// <summary>
        /// Shows the add button on the action and trigger tabs and hides it on tab 2. The null
        /// check is needed because SelectionChanged can fire while InitializeComponent is still
        /// loading the XAML, before the button field is set.
        /// </summary>
        private void tabChange(object sender, SelectionChangedEventArgs e)
        {

            if (addCardButton != null)
            {
                if (taskTabs.SelectedIndex == 2)
                {
                    addCardButton.Visibility = System.Windows.Visibility.Hidden;
                }
                else
                {
                    addCardButton.Visibility = System.Windows.Visibility.Visible;
                }
            }

        }

        /// <summary>
        /// Discards the edits: newTaskConfig is replaced by a fresh config with ID -1 and status
        /// Init before closing, so windowOut returns that and not the partly built task.
        /// </summary>
        private void windowClose(object sender, RoutedEventArgs e)
        {

            newTaskConfig = new TaskConfig
            {
                ID = -1,
                Triggers = new List<Trigger>(),
                Methods = new List<Method>(),
                Status = "Init",
                LastRun = "-"
            };

            Close();

        }

    }
}
