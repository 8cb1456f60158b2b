using System;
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

    public class ODBCConnection
    {
        public string Name { get; set; }
        public string ConnectionString { get; set; }
        public string Encryption { get; set; }
    }

    public class DialogContent
    {
        public string Header { get; set; }
        public string Subheader { get; set; }
    }
}
