/*
 * Copies a rectangular worksheet range into an existing database table by driving Excel and Access
 * through COM interop. excelToAccessTransfer opens the workbook read-only and reads the
 * destination table's field types. It then turns each row of the range into one INSERT, choosing
 * how to render each cell by the type of the matching field; excelCellValueToSqlLiteral handles
 * the general case. All inserts run in one DAO transaction, so on any exception the catch rolls
 * back every row. Both Office processes are tracked by window process id and passed to killProcess
 * on success and on failure.
 */
using Microsoft.Office.Interop.Access;
using Microsoft.Office.Interop.Access.Dao;
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Globalization;
using DAO = Microsoft.Office.Interop.Access.Dao;

namespace tasker
{
    public partial class MethodLibary
    {
        /// <summary>
        /// Parameters: [0] workbook path, [1] sheet name, [2] range address, [3] database path, [4]
        /// table name. Only [0], [1] and [3] go through utils.parseFormula. On success it returns
        /// Status "Active" with code "0"; on any exception it returns "Error" with code "1" and the
        /// exception message.
        /// </summary>
        public MethodResult excelToAccessTransfer(Method currentTaskMethod) {

            MethodResult result = new MethodResult();
            // Both ids stay zero until their application has started, and the catch only passes an
            // id to killProcess when it is non-zero.
            int excelProcessId = 0;
            int accessProcessId = 0;
            // This flag is true only between BeginTrans and CommitTrans, so the catch rolls back
            // exactly when an uncommitted transaction exists.
            bool transactionOpen = false;
            DAO.Database accessDB = null;

            try {
                
                //Get parameters
                string excelPath = utils.parseFormula(currentTaskMethod.Parameters[0]);
                string excelSheetName = utils.parseFormula(currentTaskMethod.Parameters[1]);
                string excelRange = currentTaskMethod.Parameters[2];
                string accessPath = utils.parseFormula(currentTaskMethod.Parameters[3]);
                string accessTableName = currentTaskMethod.Parameters[4];

                //Start Excel
                Microsoft.Office.Interop.Excel.Application excelApp = new Microsoft.Office.Interop.Excel.Application();
                excelApp.DisplayAlerts = false;
                excelApp.Visible = true;
                
                excelApp.WindowState = XlWindowState.xlMinimized;
                // GetWindowThreadProcessId yields the id of the process that owns Excel's main
                // window. It is recorded before the workbook is opened, so a failure there can
                // still reach that process.
                GetWindowThreadProcessId(new System.IntPtr(excelApp.Hwnd), out excelProcessId);
                
                //open excel file
                Microsoft.Office.Interop.Excel.Workbook workBook = excelApp.Workbooks.Open(excelPath, null, true);
                // The workbook was opened with the third argument of Open set to true (read-only),
                // so the source file is never changed.
                workBook.Worksheets[excelSheetName].Select();

                //Count rows and columns
                int rowsNo = workBook.Worksheets[excelSheetName].Range[excelRange].Rows.Count();
                // Both counts come from the range, not the whole sheet. For example, "A2:D101"
                // gives 100 rows and 4 columns, and colNo must later equal the table's field
                // count.
                int colNo = workBook.Worksheets[excelSheetName].Range[excelRange].Columns.Count();

                //Start access
                Microsoft.Office.Interop.Access.Application accessApp = new Microsoft.Office.Interop.Access.Application();
                GetWindowThreadProcessId(new System.IntPtr(accessApp.hWndAccessApp()), out accessProcessId);

                accessApp.OpenCurrentDatabase(accessPath);
                accessDB = accessApp.CurrentDb();
                accessApp.Visible = true;
                accessApp.DoCmd.RunCommand(AcCommand.acCmdAppMinimize);

                // Holds the DAO type code of every field of the destination table, in field order.
                // Position i in this list is matched to column i of the range.
                List<short> columnTypes = new List<short>();

                //Select destination table
                foreach (TableDef tableDef in accessDB.TableDefs) {
                    // The name comparison is exact and case-sensitive. If no table matches, the
                    // list stays empty, and the column check below throws because a range always
                    // has at least one column.
                    if (tableDef.Name == accessTableName) {
                        foreach (DAO.Field field in tableDef.Fields) {
                            columnTypes.Add(field.Type);
                        }
                    }
                }

                //https://msdn.microsoft.com/en-us/library/office/ff835390.aspx

                string shortDatePattern = CultureInfo.CurrentUICulture.DateTimeFormat.ShortDatePattern;

                //Verify that the columns mach
                if(columnTypes.Count != colNo) {
                    // This check runs before BeginTrans, so a mismatch throws with nothing to roll
                    // back.
                    throw new Exception("Mismatch in number of columns between Excel and Access");
                }

                //Start transaction
                accessDB.BeginTrans();
                transactionOpen = true;

                //Start mapping fields
                for (int row = 0; row < rowsNo; row++) {

                    // No column list is given, so the values fill the table's fields in their
                    // defined order. The table name is inserted exactly as written in parameter
                    // [4].
                    string queryPhrase = "INSERT INTO " + accessTableName + " VALUES (";

                    for(int col = 0; col < colNo; col++) {
                        // Type code 10 uses the cell's Text, the string Excel displays. Single
                        // quotes are doubled so the value stays inside its SQL literal.
                        if(columnTypes[col] == 10) {

                            queryPhrase += "'" + workBook.Worksheets[excelSheetName].Range[excelRange].Cells(row + 1, col + 1).Text.Replace("'", "''") + "',";
                        }
                        else if (columnTypes[col] == 8) {
                            // Type code 8 passes the cell through the worksheet TEXT function with
                            // the UI culture's short date pattern. With pattern M/d/yyyy, for
                            // example, the value is written as month/day/year in quotes.
                            queryPhrase += "'" + excelApp.WorksheetFunction.Text(workBook.Worksheets[excelSheetName].Range[excelRange].Cells(row + 1, col + 1), shortDatePattern).Replace("'", "''") + "',";
                        }
                        else {
                            // All other types use the raw Value, so the cell's display format does
                            // not affect the number written.
                            object cellValue = workBook.Worksheets[excelSheetName].Range[excelRange].Cells(row + 1, col + 1).Value;
                            queryPhrase += "" + excelCellValueToSqlLiteral(cellValue) + ",";
                        }
                    }

                    //Remove last , character
                    queryPhrase = queryPhrase.Substring(0, queryPhrase.Length - 1);
                    // Every value is followed by a comma, so the last one is cut before the
                    // closing parenthesis. For example, "VALUES ('a',1," becomes "VALUES ('a',1)".
                    queryPhrase += ")";

                    //Execute insert inside the transaction, without Access's confirmation prompt; a row that fails raises an error
                    accessDB.Execute(queryPhrase, DAO.RecordsetOptionEnum.dbFailOnError);
                }

                //commit and close transaction
                accessDB.CommitTrans(0);
                // The flag is cleared right after commit, so a failure while closing cannot make
                // the catch roll back committed rows.
                transactionOpen = false;

                //Close Access
                accessApp.CloseCurrentDatabase();
                accessApp.Quit(AcQuitOption.acQuitSaveAll);
                // Quit saves all objects before the recorded process id is handed to killProcess.
                killProcess(accessProcessId);

                //Close excel
                workBook.Close(false);
                excelApp.Quit();
                killProcess(excelProcessId);

                result.Status = "Active";
                result.ErrorCode = "0";
                result.ErrorMessage = "-";
            }
            catch (Exception e) {

                //Roll back while Access still runs
                if (transactionOpen) {
                    // accessDB cannot be null here, because the flag is set only after CurrentDb
                    // has returned.
                    accessDB.Rollback();
                }

                if (accessProcessId != 0) {
                    killProcess(accessProcessId);
                }

                if (excelProcessId != 0) {
                    killProcess(excelProcessId);
                }
                
                result.Status = "Error";
                result.ErrorCode = "1";
                result.ErrorMessage = e.Message;
            }

            return result;
        }

        /// <summary>
        /// Renders a raw cell value as an INSERT literal. An empty cell (null) becomes NULL.
        /// Numeric and boolean values use the invariant culture, so 1234.5 stays "1234.5" even
        /// under a comma-decimal culture and true becomes True. Anything else becomes a quoted
        /// string with its quotes doubled, so it's becomes 'it''s'.
        /// </summary>
        private static string excelCellValueToSqlLiteral(object value) {
            if (value == null) {
                return "NULL";
            }
            if (value is double || value is decimal || value is int || value is long || value is short || value is float || value is byte || value is bool) {
                return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
            return "'" + Convert.ToString(value).Replace("'", "''") + "'";
        }
    }
}
