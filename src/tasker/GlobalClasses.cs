/*
 * Data objects shared across the program: tasks with their triggers and actions, status and error
 * records, dialog text, and stored email and FTP connection settings. Trigger, TaskConfig and
 * Method implement INotifyPropertyChanged, so bound views refresh when certain setters assign a
 * new value. Each such setter raises the event only when the value differs, so assigning the same
 * value again is silent. The other classes hold auto-properties with no change events. A
 * TaskConfig keeps lists of Trigger and Method objects, and each of those carries a type string
 * and an ordered parameter collection.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.ObjectModel;

namespace tasker
{
    /// <summary>
    /// A trigger is identified by its type string plus parameters, and the trigger list converter
    /// reads Type and Parameters to build its description.
    /// </summary>
    public class Trigger : INotifyPropertyChanged
    {
        /// <summary>
        /// Status is a public field, not a property, so it raises no change event and WPF cannot
        /// bind to it.
        /// </summary>
        public string Status;
        string _type;
        public string Type
        {
            set
            {
                // Strings compare by value here, so setting equal text raises nothing.
                if (value != _type)
                {
                    _type = value;
                    Notify("Type");
                }
            }
            get { return _type; }
        }

        ObservableCollection<string> _parameters;
        public ObservableCollection<string> Parameters
        {
            set
            {
                // The collection compares by reference: assigning another instance notifies, while
                // edits to its items are reported only through the collection's own
                // CollectionChanged event.
                if (value != _parameters)
                {
                    _parameters = value;
                    Notify("Parameters");
                }
            }
            get { return _parameters;}
        }

        /// <summary>
        /// LastRun and NextRun are held as display text, unlike TriggerResult.NextRun, which is a
        /// DateTime.
        /// </summary>
        private string _lastRun;
        public string LastRun
        {
            set
            {
                if (value != _lastRun)
                {
                    _lastRun = value;
                    Notify("LastRun");
                }
            }
            get { return _lastRun; }
        }

        private string _nextRun;
        public string NextRun
        {
            set
            {
                if (value != _nextRun)
                {
                    _nextRun = value;
                    Notify("NextRun");
                }
            }
            get { return _nextRun; }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Each setter calls this after storing the new value, so handlers read the updated
        /// property.
        /// </summary>
        protected void Notify(string propertyName)
        {
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// Status and error text for an action, with ErrorCode kept as a string, not a number.
    /// </summary>
    public class MethodResult
    {
        public string Status { get; set; }
        public string ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
    }

    /// <summary>
    /// Has the same fields as MethodResult plus NextRun as a DateTime, while Trigger and TaskConfig
    /// keep NextRun as a string.
    /// </summary>
    public class TriggerResult
    {
        public string Status { get; set; }
        public string ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
        public DateTime NextRun { get; set; }
    }

    /// <summary>
    /// A header and a subheader line of text for a dialog.
    /// </summary>
    public class DialogContent
    {
        public string Header { get; set; }
        public string Subheader { get; set; }
    }

    /// <summary>
    /// A user task: its triggers, its chain of actions and its run state. Flags are kept as "True"/"False" text.
    /// The run state, which the Scheduler sets while the task list is shown, raises PropertyChanged like Trigger.
    /// </summary>
    public class TaskConfig : INotifyPropertyChanged
    {
        public int ID { get; set; }
        public int OrderID { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Triggers and Methods are plain lists with no change events, so replacing or editing them
        /// does not notify bound views, unlike the run-state properties below.
        /// </summary>
        public List<Trigger> Triggers { get; set; }
        public List<Method> Methods { get; set; }
        public string LastModified { get; set; }
        public string ExecutionType { get; set; }
        public string TriggerConditions { get; set; }
        public string DeactivateOnError { get; set; }
        public int DelayActionsAfterTriggerFire { get; set; }
        public string ActivationDateTime { get; set; }
        public string ExpiryDateTime { get; set; }

        /// <summary>
        /// Only these four fields back notifying properties; the settings above are
        /// auto-properties.
        /// </summary>
        string _status, _statusMessage, _lastRun, _nextRun;
        public string Status { get { return _status; } set { change(ref _status, value, "Status"); } }
        public string StatusMessage { get { return _statusMessage; } set { change(ref _statusMessage, value, "StatusMessage"); } }
        public string LastRun { get { return _lastRun; } set { change(ref _lastRun, value, "LastRun"); } }
        public string NextRun { get { return _nextRun; } set { change(ref _nextRun, value, "NextRun"); } }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Shared setter for the four run-state properties. It writes the new value through the ref
        /// into the backing field, then raises PropertyChanged under the given name only if the
        /// value changed. The null-conditional call does nothing when no handler is attached.
        /// </summary>
        void change(ref string field, string value, string propertyName)
        {
            if (value != field)
            {
                field = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }

    /// <summary>
    /// One action of a task: its type, the name the user gave it and its parameters in the order its method reads them.
    /// Status and Parameters raise PropertyChanged: the task list shows the status of a running action, and the action
    /// editor gives a new parameter list when the action type changes, so its fields bind to the new one.
    /// </summary>
    public class Method : INotifyPropertyChanged
    {
        public string Name { get; set; }
        public string Type { get; set; }
        /// <summary>
        /// StatusMessage is a plain auto-property, so assigning it does not refresh a binding; only
        /// Status and Parameters announce changes.
        /// </summary>
        public string StatusMessage { get; set; }

        string _status;
        public string Status { get { return _status; } set { if (value != _status) { _status = value; Notify("Status"); } } }

        ObservableCollection<string> _parameters;
        public ObservableCollection<string> Parameters { get { return _parameters; } set { if (value != _parameters) { _parameters = value; Notify("Parameters"); } } }

        public event PropertyChangedEventHandler PropertyChanged;
        void Notify(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// Settings for an email account, where ServerParameters holds further server settings as an
    /// ordered list of strings.
    /// </summary>
    public class EmailAccount
    {
        public string DisplayName { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string Server { get; set; }
        public ObservableCollection<string> ServerParameters { get; set; }
    }

    /// <summary>
    /// Settings for a file transfer host, with Port and SSL held as text instead of a number and a
    /// flag.
    /// </summary>
    public class FTPConnection
    {
        public string Type { get; set; }
        public string Host { get; set; }
        public string Port { get; set; }
        public string Username { get; set; }
        public string Pwd { get; set; }
        public string SSL { get; set; }
    }
}
