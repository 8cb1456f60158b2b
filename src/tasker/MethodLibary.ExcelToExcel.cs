/*
 * Copies or moves a cell range between two Excel workbooks, or within one, by driving a
 * hidden-in-taskbar Excel instance through Interop and the clipboard, then reports the outcome in
 * a MethodResult. The method reads nine positional parameters, fills in default whole-sheet
 * ranges, opens both workbooks, makes sure the target sheet exists, copies, optionally shifts the
 * paste point below existing data, pastes in the chosen mode, and for Cut clears or deletes the
 * source. Both the success and error paths kill the Excel process by id, so no instance is left
 * running.
 */
using System;
using System.Diagnostics;
using System.IO;
using Excel = Microsoft.Office.Interop.Excel;

namespace tasker
{
    public partial class MethodLibary
    {
        public MethodResult excelToExcelTransfer(Method currentTaskMethod)
        {
            MethodResult result = new MethodResult();
            // Paths and sheet names go through utils.parseFormula; ranges, transfer mode and paste
            // type are used as given.
            string sourcePath = utils.parseFormula(currentTaskMethod.Parameters[0]);
            string sourceSheet = utils.parseFormula(currentTaskMethod.Parameters[1]);
            string sourceRange = currentTaskMethod.Parameters[2];
            string targetPath = utils.parseFormula(currentTaskMethod.Parameters[3]);
            string targetSheet = utils.parseFormula(currentTaskMethod.Parameters[4]);
            string targetRange = currentTaskMethod.Parameters[5];
            string transferMode = currentTaskMethod.Parameters[6];
            string pasteType = currentTaskMethod.Parameters[7];
            int excelProcessId = 0;

            // Defaults apply only when both ranges are empty; if just one is empty it stays empty.
            if (sourceRange == "" && targetRange == "")
            {
                if (Path.GetExtension(sourcePath) == ".xls")
                {
                    // These exact strings also act as a whole-sheet marker: a Cut with them
                    // deletes the source sheet instead of clearing it.
                    sourceRange = "A1:IV65500";
                }
                else
                {
                    sourceRange = "A1:XFD1000000";
                }
                if (Path.GetExtension(targetPath) == ".xls")
                {
                    targetRange = "A1:IV65500";
                }
                else
                {
                    targetRange = "A1:XFD1000000";
                }
            }

            try
            {
                Excel.Application excelApp = new Excel.Application();
                excelApp.Visible = true;
                excelApp.WindowState = Excel.XlWindowState.xlMinimized;
                // The process id lets killProcess end this Excel instance later; if it stays 0,
                // the kill is skipped.
                GetWindowThreadProcessId(new IntPtr(excelApp.Hwnd), out excelProcessId);

                Excel.Workbook sourceWorkbook = null;
                if (utils.isFileinUse(targetPath))
                {
                    throw new Exception("Source workbook currently open.");
                }
                if (transferMode == "Cut" && utils.isFileinUse(sourcePath))
                {
                    throw new Exception("Source workbook currently open.");
                }

                // Read-only unless the source will be changed and saved, which happens for Cut or
                // when source and target are the same file.
                if (targetPath != sourcePath && transferMode != "Cut")
                {
                    sourceWorkbook = excelApp.Workbooks.Open(sourcePath, null, true);
                }
                else
                {
                    sourceWorkbook = excelApp.Workbooks.Open(sourcePath, null, false);
                }

                Excel.Workbook targetWorkbook;
                if (targetPath != sourcePath)
                {
                    if (File.Exists(targetPath))
                    {
                        if (utils.isFileinUse(targetPath))
                        {
                            throw new Exception("Target workbook currently open.");
                        }
                        targetWorkbook = excelApp.Workbooks.Open(targetPath);
                    }
                    else
                    {
                        targetWorkbook = excelApp.Workbooks.Add();
                        ((Excel._Workbook)targetWorkbook).SaveAs(targetPath, AccessMode: Excel.XlSaveAsAccessMode.xlNoChange);
                    }
                }
                else
                {
                    // Both variables point at one open workbook, so it is saved and closed once
                    // further down.
                    targetWorkbook = sourceWorkbook;
                }

                excelApp.WindowState = Excel.XlWindowState.xlMinimized;

                bool sheetExists = false;
                // Worksheets is 1-based, hence the index plus one.
                for (int sheetIndex = 0; sheetIndex < targetWorkbook.Worksheets.Count; sheetIndex++)
                {
                    if (targetWorkbook.Worksheets[sheetIndex + 1].Name == targetSheet)
                    {
                        sheetExists = true;
                        break;
                    }
                }

                if (!sheetExists)
                {
                    // The new sheet goes after the last sheet; with no name given it keeps Excel's
                    // default name, which is stored so the later lookups by name still work.
                    Excel.Worksheet newSheet = targetWorkbook.Worksheets.Add(After: targetWorkbook.Sheets[targetWorkbook.Sheets.Count]);
                    if (targetSheet != "")
                    {
                        newSheet.Name = targetSheet;
                    }
                    else
                    {
                        targetSheet = newSheet.Name;
                    }
                }

                // A sheet can only be selected in the active workbook; the copied range stays on
                // the clipboard for PasteSpecial below.
                sourceWorkbook.Activate();
                sourceWorkbook.Worksheets[sourceSheet].Select();
                sourceWorkbook.Worksheets[sourceSheet].Range[sourceRange].Copy();

                targetWorkbook.Activate();
                targetWorkbook.Worksheets[targetSheet].Select();

                // Append mode moves the paste point to the first empty cell in column 1 below
                // existing data.
                if (currentTaskMethod.Parameters[8].ToLower() == "true")
                {
                    // When the range covers every row, its bottom cell is the sheet's last row and
                    // cannot be offset down, so the search starts from that cell itself.
                    if (targetWorkbook.Worksheets[targetSheet].Range[targetRange].Rows.Count == targetWorkbook.Worksheets[targetSheet].Range["A:A"].Rows.Count)
                    {
                        targetRange = targetWorkbook.Worksheets[targetSheet].Range[targetRange].Cells[targetWorkbook.Worksheets[targetSheet].Range[targetRange].Rows.Count, 1].End(Excel.XlDirection.xlUp).Offset(1, 0).Address;
                    }
                    else
                    {
                        // Example: for target A1:C10 this starts at A11, goes up to the last
                        // filled cell, say A4, and pastes at A5.
                        targetRange = targetWorkbook.Worksheets[targetSheet].Range[targetRange].Cells[targetWorkbook.Worksheets[targetSheet].Range[targetRange].Rows.Count, 1].Offset(1, 0).End(Excel.XlDirection.xlUp).Offset(1, 0).Address;
                    }
                }

                // A paste type matching none of these names pastes nothing, though the copy and
                // any Cut still run.
                if (pasteType == "All")
                {
                    targetWorkbook.Worksheets[targetSheet].Range[targetRange].PasteSpecial(Excel.XlPasteType.xlPasteAll);
                }
                if (pasteType == "Values")
                {
                    targetWorkbook.Worksheets[targetSheet].Range[targetRange].PasteSpecial(Excel.XlPasteType.xlPasteValues);
                }
                if (pasteType == "Formats")
                {
                    targetWorkbook.Worksheets[targetSheet].Range[targetRange].PasteSpecial(Excel.XlPasteType.xlPasteFormats);
                }
                if (pasteType == "Formulas")
                {
                    targetWorkbook.Worksheets[targetSheet].Range[targetRange].PasteSpecial(Excel.XlPasteType.xlPasteFormulas);
                }
                if (pasteType == "Values and formats")
                {
                    // Two passes over the same clipboard content: values first, then formats.
                    targetWorkbook.Worksheets[targetSheet].Range[targetRange].PasteSpecial(Excel.XlPasteType.xlPasteValues);
                    targetWorkbook.Worksheets[targetSheet].Range[targetRange].PasteSpecial(Excel.XlPasteType.xlPasteFormats);
                }

                if (transferMode == "Cut")
                {
                    // Any other range is cleared of contents and formats, leaving the sheet in
                    // place.
                    if (sourceRange == "A1:IV65500" || sourceRange == "A1:XFD1000000")
                    {
                        // Alerts off, so the delete asks no confirmation in the unattended run.
                        excelApp.DisplayAlerts = false;
                        sourceWorkbook.Worksheets[sourceSheet].Delete();
                    }
                    else
                    {
                        sourceWorkbook.Activate();
                        sourceWorkbook.Worksheets[sourceSheet].Select();
                        sourceWorkbook.Worksheets[sourceSheet].Range[sourceRange].Clear();
                    }
                }

                // For one file, Cut and paste are saved together in a single save.
                if (targetPath == sourcePath)
                {
                    targetWorkbook.Save();
                    ((Excel._Workbook)targetWorkbook).Close(false);
                }
                else
                {
                    // Only Copy closes the source without saving; every other mode saves the
                    // cleared or deleted source.
                    if (transferMode == "Copy")
                    {
                        ((Excel._Workbook)sourceWorkbook).Close(false);
                    }
                    else
                    {
                        ((Excel._Workbook)sourceWorkbook).Close(true);
                    }
                    targetWorkbook.Save();
                    ((Excel._Workbook)targetWorkbook).Close(false);
                }

                // Quit alone may leave the process alive, so it is also killed by id.
                excelApp.Quit();
                if (excelProcessId != 0) { killProcess(excelProcessId); }

                // Status "Active" with code "0" marks success; the catch block sets "Error" and
                // code "1".
                result.Status = "Active";
                result.ErrorCode = "0";
                result.ErrorMessage = "-";
            }
            catch (Exception ex)
            {
                // Killing Excel here drops the open workbooks without saving, so a failed run
                // leaves files as last saved.
                if (excelProcessId != 0)
                {
                    killProcess(excelProcessId);
                }
                result.Status = "Error";
                result.ErrorCode = "1";
                result.ErrorMessage = ex.Message;
            }
            return result;
        }
    }
}
