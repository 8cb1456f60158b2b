/*
 * Runs Office macros in Excel, Access, Word or Outlook, and sends email either through the local
 * Outlook profile or through an SMTP server. Each entry point reads positional strings from
 * Method.Parameters and reports back through a MethodResult: Status "Active", ErrorCode "0" and
 * ErrorMessage "-" on success, or Status "Error" with the exception message when a failure is
 * caught. The Office methods first find the id of the process they start, either by window handle
 * or by newest start time, so their catch blocks can end it through killProcess. The shared utils
 * helper runs paths and text through parseFormula, unprotects stored secrets and releases COM
 * objects.
 */
using Dragablz;
using System;
using System.IO;
using System.Net;
using System.Linq;
using System.Threading;
using System.Net.Mail;
using System.Xml.XPath;
using Excel = Microsoft.Office.Interop.Excel;
using Access = Microsoft.Office.Interop.Access;
using Outlook = Microsoft.Office.Interop.Outlook;
using Word = Microsoft.Office.Interop.Word;
using MimeKit;
using MailKit.Security;
using ADODB;
using System.Data.Odbc;
using System.Diagnostics;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Collections.Generic;
using Renci.SshNet.Sftp;
using Dragablz.Dockablz;
using CalvaRex;

namespace tasker
{
    public partial class MethodLibary
    {
        //This method is used to kill a process by ms windows application
        [DllImport("User32.dll", EntryPoint = "GetWindowThreadProcessId")]
        static extern uint GetWindowThreadProcessIdNative(IntPtr hWnd, out int lpdwProcessId);

        // A zero handle is no window and so no process.
        static uint GetWindowThreadProcessId(IntPtr hWnd, out int lpdwProcessId)
        {
            // Cleared before the branch so that, for a zero handle, the caller gets processId 0,
            // which the catch blocks below treat as nothing to kill.
            lpdwProcessId = 0;
            // The native call fills lpdwProcessId with the id of the process that owns the window;
            // the returned thread id is not used by the callers here.
            return hWnd == IntPtr.Zero ? 0 : GetWindowThreadProcessIdNative(hWnd, out lpdwProcessId);
        }

        /// <summary>
        /// Win32 user32 import that logs off, shuts down or restarts the session, depending on
        /// uFlags; dwReason is passed through as the shutdown reason code.
        /// </summary>
        [DllImport("user32")]
        public static extern bool ExitWindowsEx(uint uFlags, uint dwReason);

        /// <summary>
        /// Win32 user32 import that locks the interactive workstation, the same as a manual lock.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern void LockWorkStation();

        bool outlookSearchComplete = false;
        /// <summary>
        /// Helper used by the methods below for parseFormula, releaseObject, Unprotect,
        /// getEmailAccount and newAttachment.
        /// </summary>
        private UtilLibrary utils = new UtilLibrary();

        /// <summary>
        /// Kills the Office process this method started; one that has already exited (Quit may
        /// end it) is not found and left.
        /// </summary>
        private void killProcess(int processId)
        {
            // Only ArgumentException is swallowed, which GetProcessById throws when no process has
            // the id; an error raised by Kill itself reaches the caller.
            try
            {
                Process.GetProcessById(processId).Kill();
            }
            catch (ArgumentException) { }
        }

        //Excel
        public MethodResult runExcelMacro(Method currentTaskMethod)
        {
            MethodResult currentResult = new MethodResult();
            // Stays 0 until the Excel window handle is resolved, so a failure before that point
            // kills nothing.
            int processId = 0;
            try
            {
                //Get method parameters
                string filename = utils.parseFormula(currentTaskMethod.Parameters[0]);
                // The parameters are positional: [0] is the workbook path, passed through
                // parseFormula; [1] is the macro name; [2] is the comma-separated arguments, or an
                // empty string for none.
                string macroname = currentTaskMethod.Parameters[1];
                string param = currentTaskMethod.Parameters[2];

                //Excel file to be opened
                Excel.Application excelApp = new Excel.Application();
                excelApp.WindowState = Excel.XlWindowState.xlMinimized;
                // Hwnd is the main window handle of this Excel instance. Resolving it to a process
                // id before the workbook opens gives the catch block the exact process to end,
                // even if Open fails.
                GetWindowThreadProcessId(new IntPtr(excelApp.Hwnd), out processId);
                // The third argument is ReadOnly = true, so the workbook file is opened without
                // write access; the null leaves UpdateLinks at its default.
                Excel.Workbook activeWorkbook = excelApp.Workbooks.Open(filename, null, true);
                excelApp.Visible = true;
                // DisplayAlerts = false suppresses Excel's prompts, so the macro run and the Close
                // below do not stop at a dialog.
                excelApp.DisplayAlerts = false;

                //Execute Excel macro
                if (param == "")
                {
                    // With no arguments, the macro is called by its name alone.
                    excelApp.Run(macroname);
                }
                else
                {
                    // The split array is passed as one value, the macro's first argument. For
                    // example, "10,abc" becomes {"10","abc"}. A comma inside a value cannot be
                    // expressed.
                    excelApp.Run(macroname, param.Split(new char[] { ',' }));
                }

                //Close the file and cleanup
                activeWorkbook.Close(false);
                // Close(false) discards any changes, and Quit ends the instance. The workbook
                // reference is released before the application reference.
                excelApp.Quit();
                utils.releaseObject(activeWorkbook);
                utils.releaseObject(excelApp);
                killProcess(processId); //Excel may already have exited after Quit

                //Set method as successful
                currentResult.Status = "Active";
                currentResult.ErrorCode = "0";
                currentResult.ErrorMessage = "-";
            }
            catch (COMException ex)
            {
                // This catch handles only COMException; any other exception, such as an index
                // error from a short Parameters array, leaves runExcelMacro. A nonzero processId
                // means the Excel window had been resolved.
                if (processId != 0)
                {
                    killProcess(processId);
                }
                //Set method as failed
                currentResult.Status = "Error";
                // ErrorCode carries the COM HRESULT as a signed decimal string, whereas the other
                // methods report the fixed code "1".
                currentResult.ErrorCode = ex.ErrorCode.ToString();
                currentResult.ErrorMessage = ex.Message;
            }

            return currentResult;
        }

        //Access
        public MethodResult runAccessMacro(Method currentTaskMethod)
        {
            MethodResult currentResult = new MethodResult();

            // Unlike in the Excel method, the parameters are read before the try, so a Parameters
            // array with fewer than three entries throws out of runAccessMacro instead of
            // producing an Error result.
            string filename = utils.parseFormula(currentTaskMethod.Parameters[0]);
            string macroname = currentTaskMethod.Parameters[1];
            string param = currentTaskMethod.Parameters[2];
            int processId = 0;

            // Strips call parentheses, so "Refresh()" becomes "Refresh" and a name typed as a call
            // is passed as a bare procedure name.
            macroname = macroname.Replace("()", "");
            try
            {
                //Open access with a new instance
                Access.Application access = new Access.Application();

                // hWndAccessApp gives the main window handle of the new Access instance, resolved
                // to a process id before the database is opened.
                GetWindowThreadProcessId(new IntPtr(access.hWndAccessApp()), out processId);

                // The second argument false opens the database non-exclusively; the empty string
                // is the database password.
                access.OpenCurrentDatabase(filename, false, "");
                access.CurrentDb();
                access.Visible = true;
                // The window is made visible and then minimized through an Access command rather
                // than a window-state property.
                access.DoCmd.RunCommand(Access.AcCommand.acCmdAppMinimize);

                //Execute Access macro
                Object paramObj = param;
                // Run takes its arguments by reference, so the string is boxed into an object. It
                // is passed even when empty.
                access.Run(macroname, ref paramObj);

                //Set method as successful
                currentResult.Status = "Active";
                currentResult.ErrorCode = "0";
                currentResult.ErrorMessage = "-";
            }
            catch (Exception ex)
            {
                if (processId != 0)
                {
                    killProcess(processId);
                }
                //Set method as failed
                currentResult.Status = "Error";
                // Every failure here, COM or not, is reported with the fixed code "1".
                currentResult.ErrorCode = "1";
                currentResult.ErrorMessage = ex.Message;
            }

            return currentResult;
        }

        //Word
        public MethodResult runWordMacro(Method currentTaskMethod)
        {
            MethodResult currentResult = new MethodResult();

            string filename = utils.parseFormula(currentTaskMethod.Parameters[0]);
            string macroname = currentTaskMethod.Parameters[1];
            string param = currentTaskMethod.Parameters[2];
            int processId = 0;

            // Removes "()" from the macro name, as in the Access method, so "Main()" is run as
            // "Main".
            macroname = macroname.Replace("()", "");
            try
            {
                //Open word with a new instance
                Word.Application word = new Word.Application();

                //Getting the PID promises to be very complicated, get the newest winword process
                double newestStartTime = 0;
                // Scans the running WinWord processes and keeps the id of the one with the latest
                // start time, taken as the instance created just above. If another Word started
                // even later, that process's id is taken instead.
                Process[] processes = Process.GetProcessesByName("WinWord");
                // Indexing element 0 throws when no WinWord process is found. The catch then
                // reports Error with processId still 0, so nothing is killed.
                Process p = processes[0];
                for (int i=0; i<processes.Length; i++)
                {
                    // ToOADate turns each start time into a double. A later start gives a larger
                    // number, so a plain comparison against the running maximum, which starts at
                    // 0, finds the newest process.
                    if (processes[i].StartTime.ToOADate() > newestStartTime)
                    {
                        processId = processes[i].Id;
                        newestStartTime = processes[i].StartTime.ToOADate();
                    }
                }

                // Documents.Open takes every argument by reference as an object. Every optional
                // argument is Type.Missing, so Word applies its own default and only the path is
                // given.
                Word.Documents documents = word.Documents;
                Object filenameObj = filename;
                Object confirmConversions = System.Type.Missing;
                Object readOnly = System.Type.Missing;
                Object addToRecentFiles = System.Type.Missing;
                Object passwordDocument = System.Type.Missing;
                Object passwordTemplate = System.Type.Missing;
                Object revert = System.Type.Missing;
                Object writePasswordDocument = System.Type.Missing;
                Object writePasswordTemplate = System.Type.Missing;
                Object format = System.Type.Missing;
                Object encoding = System.Type.Missing;
                Object visible = System.Type.Missing;
                Object openAndRepair = System.Type.Missing;
                Object documentDirection = System.Type.Missing;
                Object noEncodingDialog = System.Type.Missing;
                Object xmlTransform = System.Type.Missing;
                documents.Open(ref filenameObj, ref confirmConversions, ref readOnly, ref addToRecentFiles,
                  ref passwordDocument, ref passwordTemplate, ref revert, ref writePasswordDocument,
                  ref writePasswordTemplate, ref format, ref encoding, ref visible, ref openAndRepair,
                  ref documentDirection, ref noEncodingDialog, ref xmlTransform);

                // The document is shown and then minimized before the macro runs.
                word.Visible = true;
                word.WindowState = Word.WdWindowState.wdWindowStateMinimize;

                //Execute Word macro
                Object paramObj = param;
                // The parameter string is passed by reference as the macro's single argument.
                word.Run(macroname, ref paramObj);

                //Set method as successful
                currentResult.Status = "Active";
                currentResult.ErrorCode = "0";
                currentResult.ErrorMessage = "-";
            }
            catch (Exception ex)
            {
                if (processId != 0)
                {
                    killProcess(processId);
                }
                //Set method as failed
                currentResult.Status = "Error";
                currentResult.ErrorCode = "1";
                currentResult.ErrorMessage = ex.Message;
            }
            
            return currentResult;
        }

        public MethodResult runOutlookMacro(Method currentTaskMethod)
        {
            MethodResult currentResult = new MethodResult();

            // This method reads only Parameters[2] and [3], for the macro name and the parameter;
            // positions 0 and 1 are not read here.
            string macroname = currentTaskMethod.Parameters[2];
            string param = currentTaskMethod.Parameters[3];
            int processId = 0;

            macroname = macroname.Replace("()", "");
            try
            {
                //Open Outlook with a new instance
                Outlook.Application outlook;
                // Checked before the Application object is created. If an OUTLOOK process already
                // exists, processId stays 0, so the catch block will not kill a session that was
                // already open.
                Process[] processes = Process.GetProcessesByName("OUTLOOK");
                bool runningOutlook = false;
                if (processes.Length != 0) {
                    runningOutlook = true;
                }
                outlook = new Outlook.Application();
                if (!runningOutlook)
                {
                    //Getting the PID promises to be very complicated, get the newest Outlook process
                    double newestStartTime = 0;
                    // Re-reads the process list after Outlook has been started and picks the
                    // process with the newest start time, as the Word method does.
                    processes = Process.GetProcessesByName("OUTLOOK");
                    for (int i = 0; i < processes.Length; i++)
                    {
                        if (processes[i].StartTime.ToOADate() > newestStartTime)
                        {
                            processId = processes[i].Id;
                            newestStartTime = processes[i].StartTime.ToOADate();
                        }
                    }
                }

                //Execute Outlook macro
                Object[] passParam = new Object[] { };
                // Late binding by reflection: macroname is called as a public method of the
                // Outlook Application object with an empty argument array. A name that does not
                // resolve throws, and the catch reports it as Error.
                outlook.GetType().InvokeMember(macroname, System.Reflection.BindingFlags.InvokeMethod | System.Reflection.BindingFlags.Public, null, outlook, passParam);

                //Set method as successful
                currentResult.Status = "Active";
                currentResult.ErrorCode = "0";
                currentResult.ErrorMessage = "-";
            }
            catch (Exception ex)
            {
                if (processId != 0)
                {
                    killProcess(processId);
                }
                //Set method as failed
                currentResult.Status = "Error";
                currentResult.ErrorCode = "1";
                currentResult.ErrorMessage = ex.Message;
            }

            return currentResult;
        }

        /// <summary>
        /// Builds an HTML body, then sends it through the local Outlook profile when from is
        /// "Default Outlook account", or otherwise through the SMTP account matched by from.
        /// userTasks feeds the status table and userODBCAccounts the database tables.
        /// </summary>
        public MethodResult sendEmail(Method currentTaskMethod, List<EmailAccount> userEmailAccounts , List<TaskConfig> userTasks, List<ODBCConnection> userODBCAccounts)
        {
            MethodResult currentResult = new MethodResult();

            int processId = 0;
            bool runningOutlook = false;
            // Holds tables from database specs whose key is empty or not found in the body. They
            // are appended after the images are placed, in spec order.
            List<string> embeddedTables = new List<string>();

            try
            {
                // The parameters are positional: [0] the sender or "Default Outlook account"; [1]
                // to [3] the To, CC and BCC lists; [4] the subject and [5] the body, both passed
                // through parseFormula; [6] the attachment specs; [7] "true" to send immediately.
                string from = currentTaskMethod.Parameters[0];
                string toRaw = currentTaskMethod.Parameters[1];
                string ccRaw = currentTaskMethod.Parameters[2];
                string bccRaw = currentTaskMethod.Parameters[3];
                string subject = utils.parseFormula(currentTaskMethod.Parameters[4]);
                string body = utils.parseFormula(currentTaskMethod.Parameters[5]);
                // Specs are separated by '§' and each spec's fields by '¢'. The forms are
                // File¢path, Image¢path¢key, and Database data¢ODBC name¢query¢key.
                string[] attachments = currentTaskMethod.Parameters[6].Split(new char[] { '§' });
                string sendNow = currentTaskMethod.Parameters[7];
                // Lists may mix ';' and ','. For example, "a;b, c" yields "a", "b" and " c";
                // entries are trimmed only when they are added in the SMTP branch.
                string[] toList = toRaw.Split(new char[] { ';', ',' });
                string[] ccList = ccRaw.Split(new char[] { ';', ',' });
                string[] bccList = bccRaw.Split(new char[] { ';', ',' });

                //Email with task statuses attached
                if (currentTaskMethod.Type == "Send email with status of active tasks")
                {
                    // This method type replaces any configured body with a generated table of task
                    // statuses.
                    body = "Status of tasks as of " + DateTime.Now.ToString("yyyy-MM-dd HH:mm") + ":<br><br>";
                    body += "<table style='font-size:12px; font-family:calibri'>";
                    body += "<th align=\"center\" nowrap=\"nowrap\">Task ID</th><th align=\"center\" nowrap=\"nowrap\">Task Name</th><th align=\"center\" nowrap=\"nowrap\">Status</th><th align=\"center\">Status Message</th><th align=\"center\" nowrap=\"nowrap\">Last run</th><th align=\"center\" nowrap=\"nowrap\">Next run</th>";

                    // aux counts only the rows actually written, so shading alternates over the
                    // shown tasks rather than over list positions.
                    int aux = 0;
                    for (int iii = 0; iii < userTasks.Count; iii++)
                    {
                        // Tasks with Status "Inactive" are left out of the table.
                        if (userTasks[iii].Status != "Inactive")
                        {
                            // A run time that is no date ("-", "In execution", "Trigger error",
                            // "Scheduling starts on ...") is shown as it is.
                            string lastRunAux = userTasks[iii].LastRun ?? "-";
                            string nextRunAux = userTasks[iii].NextRun ?? "-";
                            DateTime runTime;
                            if (DateTime.TryParse(lastRunAux, out runTime))
                            {
                                lastRunAux = runTime.ToString("yyyy-MM-dd HH:mm");
                            }
                            if (DateTime.TryParse(nextRunAux, out runTime))
                            {
                                nextRunAux = runTime.ToString("yyyy-MM-dd HH:mm");
                            }
                            // After formatting, any run text that contains "999" is shown as "-".
                            if (lastRunAux.Contains("999"))
                            {
                                lastRunAux = "-";
                            }
                            if (nextRunAux.Contains("999"))
                            {
                                nextRunAux = "-";
                            }

                            string tdText = "";
                            // Shown rows with odd aux, that is the 2nd, 4th and so on, get a light
                            // gray background. For example, the first task written has aux 0 and
                            // (0+1)%2 = 1, so it stays unshaded.
                            if ((aux + 1) % 2 == 0)
                            {
                                tdText = "<td align=\"center\" bgcolor=\"#f2f2f2\" nowrap=\"nowrap\">";
                            }
                            else
                            {
                                tdText = "<td align=\"center\" nowrap=\"nowrap\">";
                            }

                            body += "<tr>" + tdText + userTasks[iii].ID + "</td>" + tdText + userTasks[iii].Name + "</td>" + tdText + userTasks[iii].Status + "</td>" + 
                                        tdText + userTasks[iii].StatusMessage + "</td>" + tdText + lastRunAux + "</td>" + tdText + nextRunAux + "</td></tr>";
                            aux++;
                        }
                    }
                    body += "</table>";
                }

                //Clean entire file
                body = body.Replace("<html>", "");
                // The html and body tags are removed because the body is rewrapped later in a
                // single html/body pair; all other markup is kept.
                body = body.Replace("<body>", "");
                body = body.Replace("</html>", "");
                body = body.Replace("</body>", "");
               
                // "\r\n" is replaced before "\n" so that a Windows line break becomes a single
                // <br>; in the other order, a stray \r would be left before each <br>.
                body = body.Replace("\r\n", "<br>");
                body = body.Replace("\n", "<br>");

                // Only this exact text selects the Outlook path; any other value is looked up as a
                // configured SMTP account.
                if (from == "Default Outlook account")
                {
                    // Recorded before the Application is created, so that only an Outlook started
                    // by this call is tracked and can be killed on failure.
                    Process[] processes = Process.GetProcessesByName("OUTLOOK");
                    if (processes.Length != 0)
                    {
                        runningOutlook = true;
                    }
                    //Used to send emails thru default outlook client
                    //This has to be called out of the outlook context
                    Outlook.Application application = new Outlook.Application();
                    Outlook.NameSpace outlookNamespace = application.GetNamespace("MAPI");
                    // Logon with no profile or password, no dialog (false) and a new session
                    // (true).
                    outlookNamespace.Logon(null, null, false, true);

                    if (!runningOutlook)
                    {
                        //Getting the PID promises to be very complicated, get the newest outlook process
                        double newestStartTime = 0;
                        processes = Process.GetProcessesByName("OUTLOOK");
                        for (int i = 0; i < processes.Length; i++)
                        {
                            if (processes[i].StartTime.ToOADate() > newestStartTime)
                            {
                                processId = processes[i].Id;
                                newestStartTime = processes[i].StartTime.ToOADate();
                            }
                        }
                    }

                    Outlook.MailItem msg = (Outlook.MailItem)application.CreateItem(Outlook.OlItemType.olMailItem);
                    msg.Subject = subject;
                    // Outlook takes each list as a single string, so the ';' and ',' separators
                    // reach it unchanged and only the outer spaces are trimmed.
                    if (toRaw != "")
                    {
                        msg.To = toRaw.Trim();
                    }
                    if (ccRaw != "")
                    {
                        msg.CC = ccRaw.Trim();
                    }
                    if (bccRaw != "")
                    {
                        msg.BCC = bccRaw.Trim();
                    }

                    //Files and DB recordsets
                    List<string> embeddedImages = new List<string> { };
                    // An empty spec splits into one empty field, matches none of the kinds below
                    // and is skipped.
                    for (int iii = 0; iii < attachments.Length; iii++)
                    {
                        string[] attach = attachments[iii].Split(new char[] { '¢' });
                        if (attach[0] == "File")
                        {
                            // olByValue adds a copy of the file to the message.
                            msg.Attachments.Add(utils.parseFormula(attach[1]), Microsoft.Office.Interop.Outlook.OlAttachmentType.olByValue);
                        }
                        else if (attach[0] == "Image")
                        {
                            //ex: file // path // body key
                            Outlook.Attachment emailAttachment = msg.Attachments.Add(utils.parseFormula(attach[1]),
                                             Microsoft.Office.Interop.Outlook.OlAttachmentType.olEmbeddeditem);
                            // The property is set to "img" plus the spec's index in attachments,
                            // which is the same name the body later references with cid:, so the
                            // image shows inline.
                            emailAttachment.PropertyAccessor.SetProperty
                            ("http://schemas.microsoft.com/mapi/proptag/0x3712001E", "img" + iii.ToString());
                            // Stored as name;key. For example, the spec at index 2 with key
                            // "[logo]" gives "img2;[logo]", which is split on ';' when the images
                            // are placed.
                            embeddedImages.Add("img" + (iii.ToString() + ";" + attach[2]));
                        }
                        else if (attach[0] == "Database data")
                        {
                            ADODB.Connection dbConn = null;
                            ADODB.Recordset objRs = null;

                            string dbName = attach[1];
                            string query = attach[2];
                            string tableReplace = attach[3];

                            //Get odbc connection object
                            ODBCConnection odbcAccount = userODBCAccounts.Find(x => x.Name == dbName);

                            //Connect to the DB
                            string connString = "";
                            // Encryption holds the text "True" when the stored connection string
                            // must be passed through Unprotect before use.
                            if (odbcAccount.Encryption == "True")
                            {
                                connString = utils.Unprotect(odbcAccount.ConnectionString);
                            }
                            else
                            {
                                connString = odbcAccount.ConnectionString;
                            }

                            //Open DB connection
                            dbConn = new ADODB.Connection();
                            dbConn.ConnectionString = connString;
                            try
                            {
                                // adPromptCompleteRequired lets the driver prompt only for
                                // required values missing from the connection string. A provider
                                // that rejects the property is left with its default.
                                dbConn.Properties["Prompt"].Value = ADODB.ConnectPromptEnum.adPromptCompleteRequired;
                            }
                            catch (Exception) { } //SQLNCLI11 error with this parameter
                            // With empty user and password and options -1 (unspecified),
                            // everything comes from ConnectionString.
                            dbConn.Open("", "", "", -1);
                            dbConn.CursorLocation = CursorLocationEnum.adUseClient;

                            //Make the query and get recorset
                            objRs = new ADODB.Recordset();
                            objRs.Open(query, dbConn, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockReadOnly);
                            try
                            {
                                // Moving to the end and back lets the provider count the rows, so
                                // RecordCount is known. A cursor that refuses MoveLast is ignored;
                                // if the count stays unknown, ADO reports -1 and no table is
                                // built.
                                objRs.MoveLast();
                                objRs.MoveFirst();
                            }
                            catch (Exception) { } //SQLNCLI11 error with this parameter

                            if (objRs.RecordCount > 0)
                            {
                                string recordsetText = "<table style='font-size:12px; font-family:calibri'>";
                                // Header cells come from the field names, followed by one row per
                                // record. MoveNext advances after each row, so the rows follow the
                                // order of the query results.
                                for (int y = 0; y < objRs.Fields.Count; y++)
                                {
                                    recordsetText += "<th nowrap=\"nowrap\">" + objRs.Fields[y].Name + "</th>";
                                }
                                for (int x = 0; x < objRs.RecordCount; x++)
                                {
                                    recordsetText += "<tr>";
                                    for (int y = 0; y < objRs.Fields.Count; y++)
                                    {
                                        //Avoid null fields
                                        try
                                        {
                                            // A field whose value cannot be read is written as "-"
                                            // instead of failing the whole email.
                                            recordsetText += "<td align=\"center\" nowrap=\"nowrap\">" + objRs.Fields[y].Value + "</td>";
                                        }
                                        catch (Exception)
                                        {
                                            recordsetText += "<td align=\"center\" nowrap=\"nowrap\">-</td>";
                                        }
                                    }
                                    recordsetText += "</tr>";
                                    objRs.MoveNext();
                                }
                                recordsetText += "</table>";

                                //Add recorset to email
                                if (tableReplace != "")
                                {
                                    //Replace key in Outlook body
                                    if (body.Contains(tableReplace))
                                    {
                                        // String.Replace puts the table at every occurrence of the
                                        // key; a key that is absent from the body sends the table
                                        // to the appended list instead.
                                        body = body.Replace(tableReplace, recordsetText);
                                    }
                                    else
                                    {
                                        embeddedTables.Add(recordsetText);
                                    }
                                }
                                else
                                {
                                    embeddedTables.Add(recordsetText);
                                }
                            }
                            // The connection is closed after each database spec, whether or not
                            // the query returned rows.
                            dbConn.Close();
                        }
                    }

                    //Images (in Outlook these are being treated as embedded objects
                    if (embeddedImages.Count > 0)
                    {
                        for (int iii = 0; iii < embeddedImages.Count; iii++)
                        {
                            // cid[0] is the content name and cid[1] is the body key. An empty key
                            // appends the image on its own line at the end; otherwise, every
                            // occurrence of the key becomes an inline img tag.
                            string[] cid = embeddedImages[iii].Split(new char[] { ';' });
                            if (cid[1] == "")
                            {
                                body = body + "<br><img src='cid:" + cid[0] + "'/><br>";
                            }
                            else
                            {
                                body = body.Replace(cid[1], "<img src='cid:" + cid[0] + "'/>");
                            }
                        }
                    }
                    
                    //Database data
                    for (int iii = 0; iii < embeddedTables.Count; iii++)
                    {
                        // Tables not placed by key are appended after the images, each preceded by
                        // two line breaks.
                        body = body + "<br><br>" + embeddedTables[iii];
                    }
                    
                    // A body that already contains a font tag keeps its own font; any other body
                    // is wrapped in Calibri at size 3.
                    if (!body.Contains("<font"))
                    {
                        //Add font settings
                        body = "<html><body><font size=\"3\" font face=\"calibri\">" + body;
                        body += "</font></body></html>";
                    }
                    else
                    {
                        //Keep old font settings
                        body = "<html><body>" + body;
                        body += "</body></html>";
                    }
                    msg.HTMLBody = body;
                    // With sendNow set to "true" in any case the mail is sent and the session is logged off.
                    // Otherwise the mail is shown as a draft for the user to finish.
                    if (sendNow.ToLower() == "true")
                    {
                        msg.Send();
                        outlookNamespace.Logoff();
                    }
                    else
                    {
                        // Display(Type.Missing) opens the message window for editing, and the MAPI
                        // session stays logged on.
                        msg.Display(System.Type.Missing);
                    }
                }
                else
                {
                    //Used to send emails thru windows native capabilities
                    EmailAccount emailAccount = utils.getEmailAccount(from, userEmailAccounts);
                    string fromP = emailAccount.Password;
                    // An empty stored password means no credentials are set on the client; a
                    // non-empty one is passed through Unprotect first.
                    if (fromP != "")
                    {
                        fromP = utils.Unprotect(emailAccount.Password);
                    }
                    string displayName = from;
                    if (emailAccount.DisplayName != "")
                    {
                        // Produces "Name<address>", a form that MailAddress parses into a display
                        // name and an address.
                        displayName = emailAccount.DisplayName + "<" + from + ">";
                    }

                    SmtpClient smtpClient = new SmtpClient();
                    // ServerParameters holds [0] the host, [1] the port as text and [2] the
                    // security mode. A non-numeric port makes Int32.Parse throw, which ends in the
                    // Error result.
                    smtpClient.Port = Int32.Parse(emailAccount.ServerParameters[1]);
                    smtpClient.Host = emailAccount.ServerParameters[0];
                    // Only the exact value "SSL" turns SSL on; any other value sends without it.
                    if (emailAccount.ServerParameters[2] == "SSL")
                    {
                        smtpClient.EnableSsl = true;
                    }
                    else
                    {
                        smtpClient.EnableSsl = false;
                    }
                    // Timeout is in milliseconds, so 10000 gives a synchronous Send ten seconds.
                    smtpClient.Timeout = 10000;
                    smtpClient.DeliveryMethod = SmtpDeliveryMethod.Network;
                    smtpClient.UseDefaultCredentials = false;
                    if (fromP != "")
                    {
                        // The sender value also serves as the login user name.
                        smtpClient.Credentials = new System.Net.NetworkCredential(from, fromP);
                    }

                    MailMessage msg = new MailMessage();
                    msg.From = new MailAddress(displayName);

                    //Email SEND to: addresses
                    if (toRaw != "")
                    {
                        // Each split entry is trimmed and added as a separate recipient.
                        foreach (var address in toList)
                            msg.To.Add(address.Trim());
                    }
                    //Email SEND cc: addresses
                    if (ccRaw != "")
                    {
                        foreach (var address in ccList)
                            msg.CC.Add(address.Trim());
                    }
                    //Email SEND bcc: addresses
                    if (bccRaw != "")
                    {
                        foreach (var address in bccList)
                            msg.Bcc.Add(address.Trim());
                    }

                    //Email SEND subject
                    msg.Subject = subject;
                    msg.IsBodyHtml = true;

                    //HTML images and attachments
                    List<LinkedResource> embeddedFiles = new List<LinkedResource> { };
                    List<string> imageKeys = new List<string> { };
                    for (int iii = 0; iii < attachments.Length; iii++)
                    {
                        // Empty specs are skipped explicitly here before splitting.
                        if (attachments[iii] != "")
                        {
                            string[] attach = attachments[iii].Split(new char[] { '¢' });
                            if (attach[0] == "File")
                            {
                                // newAttachment builds the attachment from the path after
                                // parseFormula; the attachment is disposed in the finally block
                                // after sending.
                                msg.Attachments.Add(utils.newAttachment(utils.parseFormula(attach[1])));
                            }
                            else if (attach[0] == "Image")
                            {
                                // Declared with the JPEG media type. The ContentId, "img" plus the
                                // spec index, is the name the body's cid: reference uses.
                                LinkedResource img = new LinkedResource(utils.parseFormula(attach[1]), System.Net.Mime.MediaTypeNames.Image.Jpeg);
                                img.ContentId = "img" + iii.ToString();
                                embeddedFiles.Add(img);
                                // imageKeys is filled in step with embeddedFiles, so the same
                                // index pairs a resource with its body key.
                                imageKeys.Add(attach[2]);
                            }
                            else if (attach[0] == "Database data")
                            {
                                ADODB.Connection dbConn = null;
                                ADODB.Recordset objRs = null;

                                string dbName = attach[1];
                                string query = attach[2];
                                string tableReplace = attach[3];

                                //Get odbc conneciton object
                                ODBCConnection odbcAccount = userODBCAccounts.Find(x => x.Name == dbName);

                                //Connect to the DB
                                string connString = "";
                                if (odbcAccount.Encryption == "True")
                                {
                                    connString = utils.Unprotect(odbcAccount.ConnectionString);
                                }
                                else
                                {
                                    connString = odbcAccount.ConnectionString;
                                }

                                //Open DB connection
                                dbConn = new ADODB.Connection();
                                dbConn.ConnectionString = connString;
                                try
                                {
                                    dbConn.Properties["Prompt"].Value = ADODB.ConnectPromptEnum.adPromptCompleteRequired;
                                }
                                catch (Exception) { } //SQLNCLI11 error with this parameter

                                dbConn.Open("", "", "", -1);
                                dbConn.CursorLocation = CursorLocationEnum.adUseClient;

                                //Make the query and get recorset
                                objRs = new ADODB.Recordset();
                                objRs.Open(query, dbConn, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockReadOnly);
                                try
                                {
                                    objRs.MoveLast();
                                    objRs.MoveFirst();
                                }
                                catch (Exception) { } //SQLNCLI11 error with this parameter

                                if (objRs.RecordCount > 0)
                                {
                                    string recordsetText = "<table style='font-size:12px; font-family:calibri'>";
                                    for (int y = 0; y < objRs.Fields.Count; y++)
                                    {
                                        recordsetText += "<th nowrap=\"nowrap\">" + objRs.Fields[y].Name + "</th>";
                                    }
                                    for (int x = 0; x < objRs.RecordCount; x++)
                                    {
                                        recordsetText += "<tr>";
                                        for (int y = 0; y < objRs.Fields.Count; y++)
                                        {
                                            //Avoid null fields
                                            try
                                            {
                                                recordsetText += "<td align=\"center\" nowrap=\"nowrap\">" + objRs.Fields[y].Value + "</td>";
                                            }
                                            catch (Exception)
                                            {
                                                recordsetText += "<td align=\"center\" nowrap=\"nowrap\">-</td>";
                                            }
                                        }
                                        recordsetText += "</tr>";
                                        objRs.MoveNext();
                                    }
                                    recordsetText += "</table>";

                                    //Add recorset to email
                                    if (tableReplace != "")
                                    {
                                        //Replace key in email body
                                        if (body.Contains(tableReplace))
                                        {
                                            body = body.Replace(tableReplace, recordsetText);
                                        }
                                        else
                                        {
                                            embeddedTables.Add(recordsetText);
                                        }
                                    }
                                    else
                                    {
                                        embeddedTables.Add(recordsetText);
                                    }
                                }

                                dbConn.Close();
                            }
                        }
                    }

                    //Images and HTML tables
                    for (int iii = 0; iii < embeddedFiles.Count; iii++)
                    {
                        // Every content id set above starts with "img", so each linked resource is
                        // placed. Placement follows the Outlook branch: an empty key appends the
                        // image at the end, and otherwise the key is replaced.
                        if (embeddedFiles[iii].ContentId.Substring(0, 3) == "img")
                        {
                            if (imageKeys[iii] == "")
                            {
                                body = body + "<br><img src='cid:" + embeddedFiles[iii].ContentId + "'/><br>";
                            }
                            else
                            {
                                body = body.Replace(imageKeys[iii], "<img src='cid:" + embeddedFiles[iii].ContentId + "'/>");
                            }
                        }
                    }

                    //Database data
                    for (int iii = 0; iii < embeddedTables.Count; iii++)
                    {
                        body = body + "<br><br>" + embeddedTables[iii];
                    }

                    if (!body.Contains("<font"))
                    {
                        //Add font settings
                        body = "<html><body><font size=\"3\" font face=\"calibri\">" + body;
                        body += "</font></body></html>";
                    }
                    else
                    {
                        //Keep old font settings
                        body = "<html><body>" + body;
                        body += "</body></html>";
                    }
                    
                    //Include body and files
                    AlternateView AV = AlternateView.CreateAlternateViewFromString(body, null, "text/html");
                    for (int iii = 0; iii < embeddedFiles.Count; iii++)
                    {
                        AV.LinkedResources.Add(embeddedFiles[iii]);
                    }
                    msg.AlternateViews.Add(AV);

                    //Email SEND
                    try
                    {
                        // Send blocks until the server accepts the message or the timeout passes.
                        // An exception still runs the finally block before it reaches the outer
                        // catch.
                        smtpClient.Send(msg);
                    }
                    finally
                    {
                        // Dispose of the attachments and linked resources after sending, also when
                        // the send fails, to release the open file handles on the source files.
                        foreach (Attachment attachment in msg.Attachments)
                        {
                            attachment.Dispose();
                        }
                        foreach (var embeddedFile in embeddedFiles)
                        {
                            embeddedFile.Dispose();
                        }
                        smtpClient.Dispose();
                    }
                }

                //Set method as successful
                currentResult.Status = "Active";
                currentResult.ErrorCode = "0";
                currentResult.ErrorMessage = "-";
            }
            catch (Exception ex)
            {
                // processId is set only in the Outlook branch, and only when Outlook was not
                // already running, so the SMTP path and a user's own Outlook are never killed.
                if (processId != 0 && !runningOutlook)
                {
                    killProcess(processId);
                }
                
                //Set method as failed
                currentResult.Status = "Error";
                // Every caught failure in this method, whether from Outlook, SMTP or the database,
                // gets code "1" with the exception message.
                currentResult.ErrorCode = "1";
                currentResult.ErrorMessage = ex.Message;
            }

            return currentResult;
        }
    }
}
