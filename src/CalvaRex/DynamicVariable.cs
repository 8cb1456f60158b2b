/*
 * Describes a variable by name, type and source, with a string parameter list that raises change
 * notifications when edited.
 */
using System;
using System.Collections.ObjectModel;
using System.Data.SqlClient;
using System.Windows;

namespace CalvaRex
{
    public class DynamicVariable
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public string Source { get; set; }
        public ObservableCollection<string> Parameters { get; set; }
    }
}
