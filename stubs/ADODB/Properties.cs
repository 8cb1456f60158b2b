// Stand-in for ADO (ADODB), written for CalvaRex: a connection's dynamic properties, looked up by name.
using System;
using System.Collections.Generic;

namespace ADODB
{
    public class Properties
    {
        private readonly List<Property> items = new List<Property>();

        internal void Add(Property property)
        {
            items.Add(property);
        }

        public Property this[object Index]
        {
            get
            {
                // This matches names only, ignoring case, while ADO also accepts an ordinal
                // position as the index.
                Property property = items.Find(x => string.Equals(x.Name, Index.ToString(), StringComparison.OrdinalIgnoreCase));
                if (property == null)
                {
                    throw new IndexOutOfRangeException("Item cannot be found in the collection corresponding to the requested name or ordinal.");
                }
                return property;
            }
        }
    }

    public class Property
    {
        internal Property(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        public object Value { get; set; }
    }
}
