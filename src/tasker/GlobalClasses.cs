using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.ObjectModel;

namespace tasker
{
    /// <summary>
    /// Trigger raises PropertyChanged only when a value really changes, so bound views refresh
    /// LastRun and NextRun without redundant updates. Status is a plain field and never notifies.
    /// </summary>
    public class Trigger : INotifyPropertyChanged
    {
        public string Status;
        string _type;
        public string Type
        {
            set
            {
                // Setting the same value again raises no event.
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
                // This compares references: assigning a new collection notifies, but adding to or
                // removing from the current one raises no event here.
                if (value != _parameters)
                {
                    _parameters = value;
                    Notify("Parameters");
                }
            }
            get { return _parameters;}
        }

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
        protected void Notify(string propertyName)
        {
            // With no handlers attached, Notify does nothing.
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    public class MethodResult
    {
        public string Status { get; set; }
        public string ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
    }

    public class TriggerResult
    {
        public string Status { get; set; }
        public string ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
        /// <summary>
        /// NextRun is a DateTime here, while Trigger keeps LastRun and NextRun as strings.
        /// </summary>
        public DateTime NextRun { get; set; }
    }

    public class DialogContent
    {
        public string Header { get; set; }
        public string Subheader { get; set; }
    }

    /// <summary>
    /// A user task: its triggers, its chain of actions and its run state. Flags are kept as "True"/"False" text.
    /// </summary>
    public class TaskConfig
    {
        public int ID { get; set; }
        public int OrderID { get; set; }
        public string Name { get; set; }
        public List<Trigger> Triggers { get; set; }
        public List<Method> Methods { get; set; }
        public string Status { get; set; }
        public string StatusMessage { get; set; }
        public string LastRun { get; set; }
        public string NextRun { get; set; }
        public string LastModified { get; set; }
        public string ExecutionType { get; set; }
        public string TriggerConditions { get; set; }
        public string DeactivateOnError { get; set; }
        public int DelayActionsAfterTriggerFire { get; set; }
        public string ActivationDateTime { get; set; }
        public string ExpiryDateTime { get; set; }
    }

    /// <summary>
    /// One action of a task: its type, the name the user gave it and its parameters in the order its method reads them.
    /// </summary>
    public class Method : INotifyPropertyChanged
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public string StatusMessage { get; set; }

        string _status;
        public string Status
        {
            set
            {
                if (value != _status)
                {
                    _status = value;
                    Notify("Status");
                }
            }
            get { return _status; }
        }

        // The action editor gives a new list when the action type changes, so its fields bind to the new one.
        ObservableCollection<string> _parameters;
        public ObservableCollection<string> Parameters
        {
            set
            {
                if (value != _parameters)
                {
                    _parameters = value;
                    Notify("Parameters");
                }
            }
            get { return _parameters; }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void Notify(string propertyName)
        {
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    public class EmailAccount
    {
        public string DisplayName { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string Server { get; set; }
        public ObservableCollection<string> ServerParameters { get; set; }
    }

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
