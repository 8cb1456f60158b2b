// Stand-in for Microsoft Access (the host program, reached through its interop): Access is not
// here, so starting it fails with a clear message and no other member can be reached.
using System;
using Microsoft.Office.Interop.Access.Dao;

namespace Microsoft.Office.Interop.Access
{
    /// <summary>The Access program. Creating it would start Access, which is not available.</summary>
    public class Application
    {
        public Application()
        {
            throw NotAvailable();
        }

        public bool Visible
        {
            get { throw NotAvailable(); }
            set { throw NotAvailable(); }
        }

        public DoCmd DoCmd
        {
            get { throw NotAvailable(); }
        }

        public int hWndAccessApp()
        {
            throw NotAvailable();
        }

        public void OpenCurrentDatabase(string filepath, bool Exclusive = false, string bstrPassword = "")
        {
            throw NotAvailable();
        }

        public Database CurrentDb()
        {
            throw NotAvailable();
        }

        public object Run(string Procedure, ref object Arg1)
        {
            throw NotAvailable();
        }

        public void CloseCurrentDatabase()
        {
            throw NotAvailable();
        }

        public void Quit(AcQuitOption Option = AcQuitOption.acQuitSaveAll)
        {
            throw NotAvailable();
        }

        internal static NotSupportedException NotAvailable()
        {
            return new NotSupportedException("Microsoft Access is not available");
        }
    }

    /// <summary>Access's macro actions.</summary>
    public class DoCmd
    {
        internal DoCmd()
        {
        }

        public void RunCommand(AcCommand Command)
        {
            throw Application.NotAvailable();
        }

        public void RunSQL(string SQLStatement)
        {
            throw Application.NotAvailable();
        }
    }

    public enum AcCommand
    {
        acCmdAppMinimize = 11
    }

    public enum AcQuitOption
    {
        acQuitSaveAll = 1
    }
}
