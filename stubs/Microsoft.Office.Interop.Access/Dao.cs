// Stand-in for DAO as Access hands it out (Microsoft.Office.Interop.Access.Dao): its objects come
// only from a running Access (Application.CurrentDb), which is not here, so every member fails
// with the same clear message.
using System;
using System.Collections;

namespace Microsoft.Office.Interop.Access.Dao
{
    public class Database
    {
        internal Database()
        {
        }

        public TableDefs TableDefs
        {
            get { throw Application.NotAvailable(); }
        }

        public void BeginTrans()
        {
            throw Application.NotAvailable();
        }

        public void CommitTrans(int Option = 0)
        {
            throw Application.NotAvailable();
        }

        public void Rollback()
        {
            throw Application.NotAvailable();
        }

        public void Execute(string Query, object Options = null)
        {
            throw Application.NotAvailable();
        }

        public Recordset OpenRecordset(string Name)
        {
            throw Application.NotAvailable();
        }
    }

    public enum RecordsetOptionEnum
    {
        dbFailOnError = 128
    }

    public class TableDefs : IEnumerable
    {
        internal TableDefs()
        {
        }

        /// <summary>
        /// Enumerating throws as soon as a foreach starts, so a loop over TableDefs fails before
        /// its body runs, while DAO yields each TableDef of the database.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            throw Application.NotAvailable();
        }
    }

    public class TableDef
    {
        internal TableDef()
        {
        }

        public string Name
        {
            get { throw Application.NotAvailable(); }
        }

        public Fields Fields
        {
            get { throw Application.NotAvailable(); }
        }
    }

    /// <summary>DAO's recordset: the same members as ADO's (Fields[i].Name/.Value, EOF, MoveFirst, MoveNext).</summary>
    public class Recordset
    {
        internal Recordset()
        {
        }

        public Fields Fields
        {
            get { throw Application.NotAvailable(); }
        }

        public int RecordCount
        {
            get { throw Application.NotAvailable(); }
        }

        public bool EOF
        {
            get { throw Application.NotAvailable(); }
        }

        public void MoveFirst()
        {
            throw Application.NotAvailable();
        }

        public void MoveLast()
        {
            throw Application.NotAvailable();
        }

        public void MoveNext()
        {
            throw Application.NotAvailable();
        }

        public void Close()
        {
            throw Application.NotAvailable();
        }
    }

    public class Fields : IEnumerable
    {
        internal Fields()
        {
        }

        public int Count
        {
            get { throw Application.NotAvailable(); }
        }

        public Field this[object Item]
        {
            get { throw Application.NotAvailable(); }
        }

        public IEnumerator GetEnumerator()
        {
            throw Application.NotAvailable();
        }
    }

    public class Field
    {
        internal Field()
        {
        }

        public string Name
        {
            get { throw Application.NotAvailable(); }
        }

        /// <summary>DAO's DataTypeEnum value (for example 10 text, 8 date).</summary>
        public short Type
        {
            get { throw Application.NotAvailable(); }
        }

        public object Value
        {
            get { throw Application.NotAvailable(); }
        }
    }
}
