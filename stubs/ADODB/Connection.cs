// Stand-in for ADO (ADODB), written for CalvaRex: the connection, handed on to System.Data.Odbc
// (or to System.Data.OleDb when the string names an OLE DB provider, as ADO itself does).
using System;
using System.Data.Common;
using System.Data.Odbc;
using System.Data.OleDb;

namespace ADODB
{
    /// <summary>
    /// ADO's connection. A string without a Provider keyword, or with MSDASQL (ADO's provider for
    /// ODBC), opens an OdbcConnection; any other Provider opens an OleDbConnection.
    /// </summary>
    public class Connection
    {
        private DbConnection connection;
        private DbTransaction transaction;

        public Connection()
        {
            Properties = new Properties();
            // ADO's dynamic property for the driver's log-on prompt. System.Data.Odbc never shows a
            // prompt, so the value is kept but has no effect.
            Properties.Add(new Property("Prompt"));
        }

        public string ConnectionString { get; set; }

        /// <summary>Kept as set; Recordset.Open always reads every row, as ADO's client cursor does.</summary>
        public CursorLocationEnum CursorLocation { get; set; }

        public Properties Properties { get; private set; }

        public void Open(string ConnectionString = "", string UserID = "", string Password = "", int Options = -1)
        {
            if (ConnectionString != "")
            {
                this.ConnectionString = ConnectionString;
            }

            string connectionString = this.ConnectionString;
            DbConnectionStringBuilder builder = new DbConnectionStringBuilder(true);
            builder.ConnectionString = connectionString;
            object provider;
            if (builder.TryGetValue("Provider", out provider) && !provider.ToString().StartsWith("MSDASQL", StringComparison.OrdinalIgnoreCase))
            {
                if (UserID != "") { connectionString += ";User ID=" + UserID; }
                if (Password != "") { connectionString += ";Password=" + Password; }
                connection = new OleDbConnection(connectionString);
            }
            else
            {
                if (builder.Remove("Provider"))
                {
                    connectionString = builder.ConnectionString;
                }
                if (UserID != "") { connectionString += ";UID=" + UserID; }
                if (Password != "") { connectionString += ";PWD=" + Password; }
                connection = new OdbcConnection(connectionString);
            }

            try
            {
                connection.Open();
            }
            catch
            {
                connection.Dispose();
                connection = null;
                throw;
            }
        }

        public void Close()
        {
            OpenConnection().Close();
            connection = null;
            transaction = null;
        }

        public void BeginTrans()
        {
            transaction = OpenConnection().BeginTransaction();
        }

        public void CommitTrans()
        {
            ActiveTransaction().Commit();
            transaction = null;
        }

        public void RollbackTrans()
        {
            ActiveTransaction().Rollback();
            transaction = null;
        }

        /// <summary>Runs a statement that returns no rows; RecordsAffected gets the driver's count.</summary>
        public void Execute(string CommandText, out object RecordsAffected, int Options = -1)
        {
            using (DbCommand command = CreateCommand(CommandText))
            {
                RecordsAffected = command.ExecuteNonQuery();
            }
        }

        /// <summary>A command on the open connection, inside the open transaction if there is one.</summary>
        internal DbCommand CreateCommand(string commandText)
        {
            DbCommand command = OpenConnection().CreateCommand();
            command.CommandText = commandText;
            command.Transaction = transaction;
            return command;
        }

        private DbConnection OpenConnection()
        {
            if (connection == null)
            {
                throw new InvalidOperationException("Operation is not allowed when the object is closed.");
            }
            return connection;
        }

        private DbTransaction ActiveTransaction()
        {
            if (transaction == null)
            {
                throw new InvalidOperationException("No transaction is active.");
            }
            return transaction;
        }
    }

    /// <summary>ADO's creatable connection class; the same connection.</summary>
    public class ConnectionClass : Connection
    {
    }
}
