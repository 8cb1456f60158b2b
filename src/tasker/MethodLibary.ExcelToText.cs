using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net.Configuration;
using System.Net.Mail;
using System.Diagnostics;
using ADODB;
using Renci.SshNet;
using Excel = Microsoft.Office.Interop.Excel;

namespace tasker
{
    public partial class MethodLibary
    {
        public MethodResult excelToTextTransfer(Method currentTaskMethod)
        {
            MethodResult result = new MethodResult();

            string workbookPath = utils.parseFormula(currentTaskMethod.Parameters[0]);
            string worksheetName = utils.parseFormula(currentTaskMethod.Parameters[1]);
            string sheetRange = currentTaskMethod.Parameters[2];
            string textFilePath = utils.parseFormula(currentTaskMethod.Parameters[3]);
            string fieldDelimiter = currentTaskMethod.Parameters[4];
            string overwriteExisting = currentTaskMethod.Parameters[5];

            System.IO.StreamWriter sw = null;

            int iProcessId = 0;

            try
            {
                Excel.Application xlApp = new Excel.Application();

                xlApp.Visible = true;
                xlApp.WindowState = Excel.XlWindowState.xlMinimized;
                // Read the Excel process id from its window handle, so the process can be killed
                // after Quit and also in the catch block.
                GetWindowThreadProcessId(new IntPtr(xlApp.Hwnd), out iProcessId);

                // The third argument opens the workbook read-only.
                Excel.Workbook xlWorkBook = xlApp.Workbooks.Open(workbookPath, null, true);

                xlApp.WindowState = Excel.XlWindowState.xlMinimized;
                xlWorkBook.Activate();
                xlWorkBook.Worksheets[worksheetName].Select();

                if(sheetRange == "")
                {
                    // With no range given, the sheet is written from A1 to its last used cell.
                    Excel.Range usedRange = xlWorkBook.Worksheets[worksheetName].UsedRange;
                    sheetRange = "A1:" + usedRange.Cells[usedRange.Rows.Count, usedRange.Columns.Count].Address;
                }

                // Counts come from the range itself, not the used cells, so a given range writes
                // a line for every row, even empty ones.
                int iRowsCount = xlWorkBook.Worksheets[worksheetName].Range[sheetRange].Rows.Count();
                int iColumnsCount = xlWorkBook.Worksheets[worksheetName].Range[sheetRange].Columns.Count();

                // Only "true" in any case overwrites. Any other value appends to the existing
                // file.
                if (System.IO.File.Exists(textFilePath) && overwriteExisting.ToLower() == "true")
                {
                    System.IO.File.Delete(textFilePath);
                }

                if (!System.IO.File.Exists(textFilePath))
                {
                    System.IO.StreamWriter newFile = System.IO.File.CreateText(textFilePath);
                    newFile.Flush();
                    newFile.Close();
                }

                if (overwriteExisting.ToLower() == "true")
                {
                    sw = new System.IO.StreamWriter(textFilePath, false);
                }
                else
                {
                    sw = new System.IO.StreamWriter(textFilePath, true);
                }

                string row;
                for (int i = 0; i < iRowsCount; i++)
                {
                    row = "";

                    for (int j = 0; j < iColumnsCount; j++)
                    {
                        // Cells is 1-based and relative to the range's top-left cell. Text gives
                        // the value as shown in Excel, with its formatting.
                        row += xlWorkBook.Worksheets[worksheetName].Range[sheetRange].Cells(i + 1, j + 1).Text + fieldDelimiter;
                    }

                    // Drop the delimiter added after the last cell of the row.
                    row = row.Substring(0, row.Length - fieldDelimiter.Length);
                    sw.WriteLine(row);
                }

                sw.Flush();
                sw.Close();

                xlWorkBook.Close(false);
                xlApp.Quit();

                if (iProcessId != 0) { killProcess(iProcessId); }

                // "Active" with error code "0" marks success.
                result.Status = "Active";
                result.ErrorCode = "0";
                result.ErrorMessage = "-";
            }
            catch (Exception ex)
            {
                // Zero means Excel never started, so there is no process to kill; one that has
                // already exited is not found and left.
                if (iProcessId != 0)
                {
                    killProcess(iProcessId);
                }
                if (sw != null) { sw.Close(); }

                result.Status = "Error";
                result.ErrorCode = "1";
                result.ErrorMessage = ex.Message;
            }

            return result;
        }
    }
}
