// Stand-in for ADO (ADODB), written for CalvaRex: a recordset that runs its query on the connection
// and keeps every row in memory, as ADO's client cursor does.
using System;
using System.Collections.Generic;
using System.Data.Common;

namespace ADODB
{
    /// <summary>
    /// ADO's recordset. Open reads all rows at once; the current row moves with MoveFirst,
    /// MoveLast and MoveNext, and Fields[i] reads the current row (Name, Value; a null is DBNull).
    /// </summary>
    public class Recordset
    {
        private List<string> names;
        private List<object[]> rows;
        private int position;

        public Recordset()
        {
            Fields = new Fields(this);
        }

        public Fields Fields { get; private set; }

        public int RecordCount
        {
            get { return Rows().Count; }
        }

        public bool EOF
        {
            get { return position >= Rows().Count; }
        }

        public void Open(object Source, object ActiveConnection, CursorTypeEnum CursorType, LockTypeEnum LockType, int Options = -1)
        {
            List<string> readNames = new List<string>();
            List<object[]> readRows = new List<object[]>();
            using (DbCommand command = ((Connection)ActiveConnection).CreateCommand((string)Source))
            using (DbDataReader reader = command.ExecuteReader())
            {
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    readNames.Add(reader.GetName(i));
                }
                while (reader.Read())
                {
                    object[] values = new object[reader.FieldCount];
                    reader.GetValues(values);
                    readRows.Add(values);
                }
            }
            names = readNames;
            rows = readRows;
            position = 0;
        }

        public void Close()
        {
            // As in ADO, closing a closed recordset fails.
            Rows();
            names = null;
            rows = null;
        }

        public void MoveFirst()
        {
            RequireRows();
            position = 0;
        }

        public void MoveLast()
        {
            RequireRows();
            position = rows.Count - 1;
        }

        public void MoveNext()
        {
            CurrentRow();
            position++;
        }

        internal object[] CurrentRow()
        {
            if (EOF)
            {
                throw new InvalidOperationException("Either BOF or EOF is True, or the current record has been deleted. Requested operation requires a current record.");
            }
            return rows[position];
        }

        private void RequireRows()
        {
            if (Rows().Count == 0)
            {
                throw new InvalidOperationException("Either BOF or EOF is True, or the current record has been deleted. Requested operation requires a current record.");
            }
        }

        internal List<string> Names()
        {
            Rows();
            return names;
        }

        private List<object[]> Rows()
        {
            if (rows == null)
            {
                throw new InvalidOperationException("Operation is not allowed when the object is closed.");
            }
            return rows;
        }
    }
}
