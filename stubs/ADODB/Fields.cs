// Stand-in for ADO (ADODB), written for CalvaRex: a recordset's columns, read on its current row.
using System;

namespace ADODB
{
    public class Fields
    {
        private readonly Recordset recordset;

        internal Fields(Recordset recordset)
        {
            this.recordset = recordset;
        }

        public int Count
        {
            get { return recordset.Names().Count; }
        }

        /// <summary>The column at a zero-based position.</summary>
        public Field this[object Index]
        {
            get
            {
                int index = Convert.ToInt32(Index);
                if (index < 0 || index >= Count)
                {
                    throw new IndexOutOfRangeException("Item cannot be found in the collection corresponding to the requested name or ordinal.");
                }
                return new Field(recordset, index);
            }
        }
    }

    public class Field
    {
        private readonly Recordset recordset;
        private readonly int index;

        internal Field(Recordset recordset, int index)
        {
            this.recordset = recordset;
            this.index = index;
        }

        public string Name
        {
            get { return recordset.Names()[index]; }
        }

        /// <summary>The value in the current row; DBNull for a null.</summary>
        public object Value
        {
            get { return recordset.CurrentRow()[index]; }
        }
    }
}
