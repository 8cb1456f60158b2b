/*
 * Automates Excel through COM interop for task steps: loading a delimited text file into a sheet,
 * refreshing or recalculating a workbook, clearing a range, writing a value or formula into a
 * range, and opening a file with its associated program. The Excel-driven methods share one
 * pattern: read their arguments from the Method's Parameters list, start a minimized Excel, record
 * its process id from its window handle, refuse a workbook reported in use, do the work, save and
 * close, quit, then pass the pid to killProcess. Each method returns a MethodResult: Status
 * "Active", ErrorCode "0" and ErrorMessage "-" on success, or "Error", "1" and the exception
 * message when the try block throws, with Excel killed if its pid was found.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using System.Diagnostics;
using System.Runtime.InteropServices;
using ADODB;
using MailKit.Net.Smtp;
using MailKit;
using MimeKit;
using MailKit.Net.Pop3;
using System.Reflection;
using System.Data;
using System.Data.Odbc;
using System.Threading;
using System.Data.OleDb;
using Excel = Microsoft.Office.Interop.Excel;
using Renci.SshNet;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;

namespace tasker
{
    public partial class MethodLibary
    {
        /// <summary>
        /// Parameters are 0 source text file, 1 delimiter, 2 target workbook, 3 sheet name and 4
        /// top-left cell. They are read before the try block, so a short Parameters list or a bad
        /// delimiter throws to the caller instead of producing an Error result.
        /// </summary>
        public MethodResult textToExcelTransfer(Method currentTaskMethod)
        {
            MethodResult methodResult = new MethodResult();

            string source = utils.parseFormula(currentTaskMethod.Parameters[0]);
            // Convert.ToChar on a string needs exactly one character: "," gives ',', while "" or
            // ";;" throws a FormatException.
            char delimiter = Convert.ToChar(currentTaskMethod.Parameters[1]);
            string target = utils.parseFormula(currentTaskMethod.Parameters[2]);
            string sheetName = utils.parseFormula(currentTaskMethod.Parameters[3]);
            string range = currentTaskMethod.Parameters[4];
            int pid = 0;
            // An empty range falls back to A1, so data starts in the sheet's first cell.
            if (range == "")
            {
                range = "A1";
            }
            StreamReader csv = null;
            try
            {
                // Excel is started as a new instance for this step rather than attaching to one the
                // user has open.
                Excel.Application excel = new Excel.Application();
                excel.Visible = true;
                excel.WindowState = Excel.XlWindowState.xlMinimized;
                // pid is 0 until this call sets it, so if creating Excel throws, the catch block
                // skips killProcess.
                GetWindowThreadProcessId(new IntPtr(excel.Hwnd), out pid);
                Excel._Workbook workbook = null;
                // An existing target is opened unless it is reported in use. A missing one is
                // created and saved to the target path at once, so the Save call further down
                // writes to that path.
                if (File.Exists(target))
                {
                    if (utils.isFileinUse(target))
                    {
                        throw new Exception("Target workbook currently open.");
                    }
                    else
                    {
                        workbook = excel.Workbooks.Open(target);
                    }
                }
                else
                {
                    workbook = excel.Workbooks.Add();
                    workbook.SaveAs(target, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Excel.XlSaveAsAccessMode.xlNoChange, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value);
                }
                bool blSheetExists = false;
                // Worksheets is 1-based, so loop index i reads sheet i + 1.
                for (int i = 0; i < workbook.Worksheets.Count; i++)
                {
                    if (workbook.Worksheets[i + 1].Name == sheetName)
                    {
                        blSheetExists = true;
                        break;
                    }
                }
                // A missing sheet is appended after the last sheet. With an empty name, Excel's
                // default name is kept and copied into sheetName so the lookups by name below find
                // it; because no sheet matches "", an empty name always adds a new sheet.
                if (!blSheetExists)
                {
                    Excel.Worksheet worksheet = (Excel.Worksheet)workbook.Worksheets.Add(After: workbook.Sheets[workbook.Sheets.Count]);
                    if (sheetName != "")
                    {
                        worksheet.Name = sheetName;
                    }
                    else
                    {
                        sheetName = worksheet.Name;
                    }
                }
                excel.WindowState = Excel.XlWindowState.xlMinimized;
                workbook.Activate();
                workbook.Worksheets[sheetName].Select();
                csv = new StreamReader(source);
                int rowCount = 0;
                // Each line is split on the delimiter with no quote handling, so a,"b,c" fills
                // three cells. Every value is written as a string.
                while (!csv.EndOfStream)
                {
                    var line = csv.ReadLine();
                    var values = line.Split(delimiter);
                    for (int j = 0; j < values.Length; j++)
                    {
                        // Only the top-left cell of range matters; row and column offsets count
                        // from it. With range "C3", the third value of the second line goes to C3
                        // offset (1, 2), which is E4.
                        workbook.Worksheets[sheetName].Range(range).Cells(1, 1).Offset(rowCount, j).Value = values[j];
                    }
                    rowCount++;
                }
                // The reader is closed before the workbook is saved and closed.
                csv.Close();
                workbook.Save();
                // Close(false) follows Save, so nothing written after the save is kept and Excel
                // does not prompt.
                workbook.Close(false);
                excel.Quit();
                // Kill runs after Quit; a process that has already exited is not found and left.
                if (pid != 0) { killProcess(pid); }
                methodResult.Status = "Active";
                methodResult.ErrorCode = "0";
                methodResult.ErrorMessage = "-";
            }
            catch(Exception ex)
            {
                // The catch kills Excel without saving and closes the reader if it was opened. A
                // target created by SaveAs before the failure stays on disk.
                if (pid != 0)
                {
                    killProcess(pid);
                }
                if (csv != null) { csv.Close(); }
                methodResult.Status = "Error";
                methodResult.ErrorCode = "1";
                methodResult.ErrorMessage = ex.Message;
            }

            return methodResult;
        }

        /// <summary>
        /// Parameters are 0 workbook path and 1 wait in seconds, default 5. Both are read inside
        /// the try block, so a bad number gives an Error result.
        /// </summary>
        public MethodResult refreshExcel(Method currentTaskMethod)
        {
            MethodResult methodResult = new MethodResult();

            string source = utils.parseFormula(currentTaskMethod.Parameters[0]);
            int seconds = 5;
            int pid = 0;
            try
            {
                if (currentTaskMethod.Parameters[1] != "")
                {
                    seconds = int.Parse(currentTaskMethod.Parameters[1]);
                }
                Excel.Application excel = new Excel.Application();
                // DisplayAlerts set to false keeps Excel from showing dialogs that would block a
                // run with no user present.
                excel.DisplayAlerts = false;
                excel.Visible = true;
                excel.WindowState = Excel.XlWindowState.xlMinimized;
                GetWindowThreadProcessId(new IntPtr(excel.Hwnd), out pid);
                // The in-use check runs after Excel has started, so this throw goes to the catch,
                // which kills the new instance through pid.
                if (utils.isFileinUse(source))
                {
                    throw new Exception("File currently open.");
                }
                Excel._Workbook workbook = excel.Workbooks.Open(source);
                // The fixed sleep is the only wait between RefreshAll and the save. The default 5
                // seconds is 5000 ms, and a refresh that takes longer is saved as it stands.
                workbook.RefreshAll();
                Thread.Sleep(seconds * 1000);
                // Close(true) saves the refreshed workbook back to source.
                workbook.Close(true);
                excel.Quit();
                if (pid != 0) { killProcess(pid); }
                methodResult.Status = "Active";
                methodResult.ErrorCode = "0";
                methodResult.ErrorMessage = "-";
            }
            catch (Exception ex)
            {
                if (pid != 0)
                {
                    killProcess(pid);
                }
                methodResult.Status = "Error";
                methodResult.ErrorCode = "1";
                methodResult.ErrorMessage = ex.Message;
            }

            return methodResult;
        }

        /// <summary>
        /// Same flow as refreshExcel, but it recalculates instead of refreshing. Parameters are 0
        /// workbook path and 1 wait in seconds.
        /// </summary>
        public MethodResult recalculateExcel(Method currentTaskMethod)
        {
            MethodResult methodResult = new MethodResult();

            string source = utils.parseFormula(currentTaskMethod.Parameters[0]);
            int seconds = 3;
            int pid = 0;
            try
            {
                if (currentTaskMethod.Parameters[1]  != "")
                {
                    // A value that is not a number throws here, before Excel starts.
                    seconds = int.Parse(currentTaskMethod.Parameters[1]);
                }
                Excel.Application excel = new Excel.Application();
                excel.DisplayAlerts = false;
                excel.Visible = true;
                excel.WindowState = Excel.XlWindowState.xlMinimized;
                GetWindowThreadProcessId(new IntPtr(excel.Hwnd), out pid);
                if (utils.isFileinUse(source))
                {
                    throw new Exception("File currently open.");
                }
                Excel._Workbook workbook = excel.Workbooks.Open(source);
                // Application.Calculate recalculates every open workbook in this instance. Only
                // the one just opened is open here.
                workbook.Application.Calculate();
                // The pause, which defaults to 3 seconds, gives the calculation time to settle
                // before Close(true) saves the results.
                Thread.Sleep(seconds * 1000);
                workbook.Close(true);
                excel.Quit();
                if (pid != 0) { killProcess(pid); }
                methodResult.Status = "Active";
                methodResult.ErrorCode = "0";
                methodResult.ErrorMessage = "-";
            }
            catch (Exception ex)
            {
                if (pid != 0)
                {
                    killProcess(pid);
                }
                methodResult.Status = "Error";
                methodResult.ErrorCode = "1";
                methodResult.ErrorMessage = ex.Message;
            }

            return methodResult;
        }

        /// <summary>
        /// Process.Start on a path opens it with the program associated with its file type and does
        /// not wait for it. The started process is left running.
        /// </summary>
        public MethodResult openExcel(Method currentTaskMethod)
        {
            MethodResult methodResult = new MethodResult();
            string source = utils.parseFormula(currentTaskMethod.Parameters[0]);
            int pid = 0;
            try
            {
                 Process.Start(source);

                methodResult.Status = "Active";
                methodResult.ErrorCode = "0";
                methodResult.ErrorMessage = "-";
            }
            catch (Exception ex)
            {
                if (pid != 0)
                {
                    killProcess(pid);
                }
                methodResult.Status = "Error";
                methodResult.ErrorCode = "1";
                methodResult.ErrorMessage = ex.Message;
            }
            return methodResult;
        }

        /// <summary>
        /// Parameters are 0 workbook, 1 sheet name, 2 range address and 3 clear mode.
        /// </summary>
        public MethodResult clearExcel(Method currentTaskMethod)
        {
            MethodResult methodResult = new MethodResult();
            string workbookString = utils.parseFormula(currentTaskMethod.Parameters[0]);
            string sheetString = utils.parseFormula(currentTaskMethod.Parameters[1]);
            string range = currentTaskMethod.Parameters[2];
            string clearMethod = currentTaskMethod.Parameters[3];
            int pid = 0;
            try
            {
                Excel.Application excel = new Excel.Application();
                excel.DisplayAlerts = false;
                excel.Visible = true;
                excel.WindowState = Excel.XlWindowState.xlMinimized;
                GetWindowThreadProcessId(new IntPtr(excel.Hwnd), out pid);
                if (utils.isFileinUse(workbookString))
                {
                    throw new Exception("File currently open.");
                }
                Excel.Workbook workbook = excel.Workbooks.Open(workbookString);
                // A sheet name not in the workbook throws here, and the catch reports it as Error.
                Excel.Worksheet worksheet = workbook.Worksheets[sheetString];
                worksheet.Activate();
                // The modes are matched exactly and are case-sensitive: "All" removes contents and
                // formatting, "Values" only contents, "Formats" only formatting. Any other string
                // clears nothing, but the workbook is still saved and the result is Active.
                if (clearMethod == "All")
                {
                    worksheet.Range[range].Clear();
                }
                if (clearMethod == "Values")
                {
                    worksheet.Range[range].ClearContents();
                }
                if (clearMethod == "Formats")
                {
                    worksheet.Range[range].ClearFormats();
                }
                workbook.Close(true);
                excel.Quit();
                if (pid != 0) { killProcess(pid); }
                methodResult.Status = "Active";
                methodResult.ErrorCode = "0";
                methodResult.ErrorMessage = "-";
            }
            catch (Exception ex)
            {
                if (pid != 0)
                {
                    killProcess(pid);
                }
                methodResult.Status = "Error";
                methodResult.ErrorCode = "1";
                methodResult.ErrorMessage = ex.Message;
            }

            return methodResult;
        }


        /// <summary>
        /// Parameters are 0 workbook, 1 sheet name, 2 range address and 3 value. A value that
        /// starts with "=" is treated as a formula.
        /// </summary>
        public MethodResult setExcelRange(Method currentTaskMethod)
        {
            MethodResult methodResult = new MethodResult();
            string workbookString = utils.parseFormula(currentTaskMethod.Parameters[0]);
            string sheetString = utils.parseFormula(currentTaskMethod.Parameters[1]);
            string range = currentTaskMethod.Parameters[2];
            string value = currentTaskMethod.Parameters[3];
            int pid = 0;
            try
            {
                Excel.Application excel = new Excel.Application();
                excel.DisplayAlerts = false;
                excel.Visible = true;
                excel.WindowState = Excel.XlWindowState.xlMinimized;
                GetWindowThreadProcessId(new IntPtr(excel.Hwnd), out pid);
                if (utils.isFileinUse(workbookString))
                {
                    throw new Exception("File currently open.");
                }
                Excel.Workbook workbook = excel.Workbooks.Open(workbookString);
                Excel.Worksheet worksheet = workbook.Worksheets[sheetString];
                worksheet.Activate();
                bool blFormula = false;
                if (value.StartsWith("="))
                {
                    blFormula = true;
                }
                // The formula goes into the top-left cell, is copied, and is pasted as formulas
                // over the whole range so relative references shift per cell. "=A1*2" in B1:B3
                // gives =A1*2, =A2*2 and =A3*2. Copy goes through the system clipboard.
                if (blFormula)
                {
                    worksheet.Range[range].Cells[1, 1].Formula = value;
                    worksheet.Range[range].Cells[1, 1].Copy();
                    worksheet.Range[range].PasteSpecial(Excel.XlPasteType.xlPasteFormulas,Excel.XlPasteSpecialOperation.xlPasteSpecialOperationNone,Missing.Value, Missing.Value);

                }
                else
                {
                    // A value that is not a formula is assigned unchanged to every cell in the
                    // range.
                    worksheet.Range[range].Cells.Value = value;
                }
                // Close(true) saves the change. A workbook that throws before this point is not
                // saved, because the catch kills Excel instead.
                workbook.Close(true);
                excel.Quit();
                if (pid != 0) { killProcess(pid); }
                methodResult.Status = "Active";
                methodResult.ErrorCode = "0";
                methodResult.ErrorMessage = "-";
            }
            catch (Exception ex)
            {
                if (pid != 0)
                {
                    killProcess(pid);
                }
                methodResult.Status = "Error";
                methodResult.ErrorCode = "1";
                methodResult.ErrorMessage = ex.Message;
            }

            return methodResult;
        }
    }
}
