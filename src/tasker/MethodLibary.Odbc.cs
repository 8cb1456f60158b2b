/*
 * Runs an SQL statement or query against an ODBC data source named in a task's parameters, through
 * an ADO connection, and reports the outcome in a MethodResult instead of throwing. The account is
 * found by name in the user's list, and its connection string is unprotected first when flagged as
 * encrypted. One task type executes the statement, inside a transaction where the provider allows
 * one. Types containing "Transfer ODBC database data" open a client-side recordset and write it
 * either into a worksheet through Excel Interop or into a delimited text file. An exception
 * reaching the outer handler closes whatever was opened, kills the Excel process and becomes an
 * Error result.
 */
using System;
using System.Diagnostics;
using System.Management;
using System.Data;
using System.Data.SqlClient;
using System.Data.Odbc;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Runtime.InteropServices.ComTypes;
using System.Windows.Forms;
using System.Security.Principal;

using MailKit;
using MailKit.Net.Pop3;
using MailKit.Net.Imap;
using MailKit.Net.Smtp;
using MimeKit;
using MailKit.Security;
using MailKit.Search;

using ADODB;
using Microsoft.Win32;

using Microsoft.Office.Interop.Excel;

using Excel = Microsoft.Office.Interop.Excel;
using System.Net.Mail;
using System.Data.OleDb;
using MimeKit.Text;
using Application = Microsoft.Office.Interop.Excel.Application;
using Range = Microsoft.Office.Interop.Excel.Range;
using System.Windows;
using System.Security;
using System.Windows.Interop;
using VerticalAlignment = System.Windows.VerticalAlignment;
using Screen = System.Windows.Forms.Screen;
using Method = tasker.Method;
using XmlDocument = System.Xml.XmlDocument;
using System.Security.Permissions;
using System.IO.Compression;
using CalvaRex;

namespace tasker
{
    public partial class MethodLibary
    {
        public MethodResult runODBCQuery(Method currentTaskMethod, List<ODBCConnection> userODBCAccounts)
        {
            MethodResult mr = new MethodResult();

            // dbState and xlProcessId tell the outer catch what still needs cleanup: a nonzero
            // dbState means the connection is open, and a nonzero xlProcessId is the Excel process.
            int dbState = 0;
            int xlProcessId = 0;
            Connection ODBCcon = null;
            StreamWriter textWriter = null;

            try
            {
                // Parameters 0 and 1 hold the account name and the SQL text; the transfer branch
                // also reads parameters 3 to 8, so a short list throws and ends as an Error
                // result.
                string dbName = currentTaskMethod.Parameters[0];
                string sql = currentTaskMethod.Parameters[1];
                string[] specSheets = currentTaskMethod.Parameters[2].Split(',');

                // If no account has this name, Find returns null and the next line throws, which
                // the outer catch turns into an Error result.
                ODBCConnection odbcAccount = userODBCAccounts.Find(x => x.Name == dbName);
                string cs = "";
                // Only the exact string "True" marks the stored connection string as protected;
                // any other value uses it as stored.
                if (odbcAccount.Encryption == "True") { cs = utils.Unprotect(odbcAccount.ConnectionString); }
                else { cs = odbcAccount.ConnectionString; }


                ODBCcon = new Connection();
                ODBCcon.ConnectionString = cs;
                // Not every provider exposes a Prompt property, so a failure here is ignored and
                // the open proceeds with the provider's default prompting.
                try { ODBCcon.Properties["Prompt"].Value = ConnectPromptEnum.adPromptCompleteRequired; } catch (Exception e) { }
                // Empty user, password and options, so credentials come only from the connection
                // string.
                ODBCcon.Open("","","",-1);

                dbState = 1;

                // Exact match for the execute type, while the transfer test below uses Contains; a
                // type matching neither returns mr as constructed, after the connection is closed.
                if (currentTaskMethod.Type == "Run ODBC database SQL / stored procedure")
                {
                    int inTrans = 0;
                    try
                    {
                        object rAffected = 0;
                        // If the provider refuses a transaction, the statement still runs, and
                        // inTrans stays 0 so no commit or rollback is attempted.
                        try { ODBCcon.BeginTrans(); inTrans = 1; } catch (Exception) { }
                        ODBCcon.Execute(sql, out rAffected);
                        if (inTrans == 1) { ODBCcon.CommitTrans(); }

                        mr.Status = "Active";
                        mr.ErrorCode = "0";
                        mr.ErrorMessage = "Records affected: " + rAffected.ToString();
                    }
                    catch (Exception ex)
                    {
                        // This inner catch does not rethrow, so a failed statement still reaches
                        // the normal ODBCcon.Close below.
                        if (inTrans == 1)
                        {
                            ODBCcon.RollbackTrans();
                        }

                        mr.Status = "Error";
                        mr.ErrorCode = "1";
                        mr.ErrorMessage = ex.Message;
                    }
                }

                if (currentTaskMethod.Type.Contains("Transfer ODBC database data") == true)
                {
                    string savePath = utils.parseFormula(currentTaskMethod.Parameters[3]);
               
                    // A client-side cursor makes RecordCount the real row count, which the size
                    // checks and loops below depend on.
                    ODBCcon.CursorLocation = CursorLocationEnum.adUseClient;
                    Recordset rsl = new ADODB.Recordset();
                    rsl.Open(sql, ODBCcon, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockReadOnly);
                    // Moving to the end and back fills the client cursor; a provider that cannot
                    // scroll here is ignored, so the later RecordCount check decides instead.
                    try { rsl.MoveLast(); rsl.MoveFirst(); } catch (Exception e) {}

                    // With zero records nothing is written, yet the result is still Active.
                    if (rsl.RecordCount > 0)
                    {
                        if (currentTaskMethod.Type.Contains("Excel file") == true)
                        {
                            string sheetName = utils.parseFormula(currentTaskMethod.Parameters[5]);
                            string pasteStart = currentTaskMethod.Parameters[6];
                            if (pasteStart == "") { pasteStart = "A1"; }

                            Excel.Application xl = new Excel.Application();
                            xl.Visible = true;
                            xl.WindowState = Excel.XlWindowState.xlMinimized;
                            // The process id is captured before any workbook is touched, so the
                            // outer catch can kill Excel even if opening fails.
                            GetWindowThreadProcessId(new IntPtr(xl.Hwnd), out xlProcessId);

                            Excel.Workbook wb;
                            if (File.Exists(savePath))
                            {
                                if (utils.isFileinUse(savePath) == true)
                                {
                                    // Thrown inside the try, so the outer catch still kills this
                                    // Excel instance and closes the connection.
                                    throw new Exception("Target workbook currently open.");
                                }
                                wb = xl.Workbooks.Open(savePath);
                            }
                            else
                            {
                                wb = xl.Workbooks.Add();
                                // A new workbook is saved at once so the later wb.Save writes to
                                // savePath.
                                wb.SaveAs(savePath);
                            }
                            xl.WindowState = Excel.XlWindowState.xlMinimized;


                            bool sheetFound = false;
                            for (int k = 0; k < wb.Worksheets.Count; k++)
                            {
                                // Worksheets is 1-based, hence k + 1.
                                if (wb.Worksheets[k + 1].Name == sheetName)
                                {
                                    sheetFound = true;
                                    break;
                                }
                            }
                            if (sheetFound == false)
                            {
                                Excel.Worksheet newSheet = wb.Worksheets.Add(After: wb.Sheets[wb.Sheets.Count]);
                                if (sheetName != "")
                                {
                                    newSheet.Name = sheetName;
                                }
                                else
                                {
                                    // With no sheet name given, Excel's default name for the new
                                    // sheet is adopted so the lookup below finds it.
                                    sheetName = newSheet.Name;
                                }
                            }

                            Excel.Worksheet sht = wb.Worksheets[sheetName];
                            // Reduces the start to its top-left cell as an absolute address, for
                            // example "B3:D5" becomes "$B$3".
                            pasteStart = sht.Range[pasteStart].Cells[1, 1].Address;
                            sht.Select();

                            sht.Range[pasteStart].CopyFromRecordset(rsl);

                            // After CopyFromRecordset, the most filled cells in any of the
                            // Fields.Count pasted columns are counted; k is the column offset.
                            double maxRows = 0;
                            // CopyFromRecordset leaves the cursor at the end, so it is rewound
                            // before the fallback below reads it again.
                            rsl.MoveFirst();
                            for (int k = 0; k < rsl.Fields.Count; k++)
                            {
                                // Column k of the pasted block, RecordCount rows tall; with $B$3,
                                // 10 records and k = 2 this is D3:D12.
                                Excel.Range rng = sht.Range[sht.Range[pasteStart].Cells[1, 1].Offset[0, k], sht.Range[pasteStart].Cells[1, 1].Offset[rsl.RecordCount - 1, k]];
                                if (xl.WorksheetFunction.CountA(rng) > maxRows)
                                {
                                    maxRows = xl.WorksheetFunction.CountA(rng);
                                }
                            }

                            // When no column holds RecordCount non-empty cells, the block is
                            // cleared and rewritten value by value.
                            if (maxRows != rsl.RecordCount)
                            {
                                Excel.Range maxDataRange = sht.Range[sht.Range[pasteStart].Cells[1, 1], sht.Range[pasteStart].Cells[1, 1].Offset[rsl.RecordCount - 1, rsl.Fields.Count - 1]];
                                maxDataRange.ClearContents();
                                maxDataRange.Select();

                                rsl.MoveFirst();
                                for (int i = 0; i < rsl.RecordCount; i++)
                                {
                                    for (int j = 0; j < rsl.Fields.Count; j++)
                                    {
                                        try
                                        {
                                            // Cells is 1-based relative to maxDataRange, so record
                                            // i and field j land at row i + 1, column j + 1.
                                            maxDataRange.Cells[i + 1, j + 1].Value = rsl.Fields[j].Value;
                                        }
                                        catch (Exception)
                                        {
                                            // A value Excel will not accept is written as an empty
                                            // string, so the rest of the row is still filled.
                                            maxDataRange.Cells[i + 1, j + 1].Value = "";
                                        }
                                    }
                                    rsl.MoveNext();
                                }
                            }

                            if (currentTaskMethod.Parameters[7].ToLower() == "true")
                            {
                                // Headers go in the row above the data, so they are skipped when
                                // the data starts in row 1.
                                if (sht.Range[pasteStart].Cells[1, 1].Row > 1)
                                {
                                    for (int i = 0; i < rsl.Fields.Count; i++)
                                    {
                                        sht.Range[pasteStart].Offset[-1, i].Value = rsl.Fields[i].Name;
                                    }
                                }
                            }

                            // Selects the data block, for example B3:E12 for $B$3, 10 records and
                            // 4 fields, before the workbook is saved.
                            sht.Range[sht.Range[pasteStart].Cells[1, 1], sht.Range[pasteStart].Cells[1, 1].Offset[rsl.RecordCount - 1, rsl.Fields.Count - 1]].Select();

                            wb.Save();
                            // Already saved just above, so the workbook closes without saving
                            // again.
                            wb.Close(false);
                            xl.Quit();

                            // Quit alone may leave the process running, so the captured process is
                            // killed as well, unless it has already exited. xlProcessId is not reset
                            // afterwards, so the catch would try to kill the same id again if a
                            // later step threw.
                            if (xlProcessId != 0) { killProcess(xlProcessId); }
                        }
                        else if (currentTaskMethod.Type.Contains("text") == true)
                        {
                            if (File.Exists(savePath) == false)
                            {
                                // Creates an empty file if none exists; the writer below opens it
                                // in either mode.
                                StreamWriter sw = File.CreateText(savePath);
                                sw.Flush();
                                sw.Close();
                            }

                            // Parameter 8 set to "true" in any case overwrites the file. Any other
                            // value appends.
                            if (currentTaskMethod.Parameters[8].ToLower() == "true")
                            {
                                textWriter = new StreamWriter(savePath, false);
                            }
                            else
                            {
                                textWriter = new StreamWriter(savePath, true);
                            }

                            // Parameter 4 is the delimiter, tab when empty.
                            string dlmt = currentTaskMethod.Parameters[4];
                            if (dlmt == "") { dlmt = "\t"; }
                            if (currentTaskMethod.Parameters[7].ToLower() == "true")
                            {
                                string row = "";
                                for (int i = 0; i < rsl.Fields.Count; i++)
                                {
                                    row += rsl.Fields[i].Name + dlmt;
                                }
                                // Drops the trailing delimiter by its full length, so
                                // multi-character delimiters work; fields A and B with ";" give
                                // "A;B;" and then "A;B".
                                row = row.Substring(0, row.Length - dlmt.Length);
                                textWriter.WriteLine(row);
                            }
                            // A do-while is safe here only because RecordCount > 0 was checked and
                            // the cursor sits on the first record.
                            do
                            {
                                string row = "";
                                for (int i = 0; i < rsl.Fields.Count; i++)
                                {
                                    try
                                    {
                                        // A null value concatenates as empty text; a read that
                                        // throws still adds the delimiter so the column count
                                        // stays the same.
                                        row += rsl.Fields[i].Value + dlmt;
                                    }
                                    catch (Exception)
                                    {
                                        row += dlmt;
                                    }
                                }
                                row = row.Substring(0, row.Length - dlmt.Length);

                                textWriter.WriteLine(row);
                                rsl.MoveNext();
                            } while (rsl.EOF == false);

                            textWriter.Flush();
                            textWriter.Close();
                        }
                    }

                    // Reached only without an exception.
                    rsl.Close();

                    // Both the Excel and the text paths report Active with message "-".
                    mr.Status = "Active";
                    mr.ErrorCode = "0";
                    mr.ErrorMessage = "-";
                }
                ODBCcon.Close();
            }
            catch (Exception ex)
            {
                // dbState is set only after Open succeeds, so a failed Open does not lead to Close
                // being called on an unopened connection.
                if (dbState != 0) { ODBCcon.Close(); }
                if (xlProcessId != 0) { killProcess(xlProcessId); }
                if (textWriter != null) { textWriter.Close(); }

                mr.Status = "Error";
                mr.ErrorCode = "1";
                mr.ErrorMessage = ex.Message;
            }

            return mr;
        }
    }
}
