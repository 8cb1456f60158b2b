/*
 * Runs a query against an Access database through Office automation, either executing it as an
 * action statement inside a DAO transaction or opening it as a recordset and writing the rows to
 * an Excel worksheet or a delimited text file. The method's Type string picks the branch, and
 * positional Parameters supply the database path, query, output path, delimiter, sheet name, start
 * cell, header flag and overwrite flag. The process ids of Access and Excel are taken as soon as
 * each application starts, so both can be killed on success and in the outer catch. The outcome is
 * returned as a status, code and message.
 */
using System;
using System.Diagnostics;
using System.IO;
using Excel = Microsoft.Office.Interop.Excel;
using Access = Microsoft.Office.Interop.Access;
using Microsoft.Office.Interop.Access.Dao;

namespace tasker
{
    public partial class MethodLibary
    {
		/// <summary>
		/// Exceptions are caught here rather than rethrown: success yields Status "Active" with
		/// code "0", and failure yields "Error" with code "1" and the exception message.
		/// </summary>
		public MethodResult runAccessQuery(Method currentTaskMethod)
		{
			MethodResult mr = new MethodResult();
			// Zero means no process has been captured yet, and the outer catch skips killing in
			// that case.
			int excelProcessId = 0;
			int accessProcessId = 0;
			StreamWriter outputFile = null;
			try
			{
				string target = utils.parseFormula(currentTaskMethod.Parameters[0]);
				string query = currentTaskMethod.Parameters[1];
				Access.Application accessApp = new Access.Application();
				// The id is read before the database is opened, so a failure in
				// OpenCurrentDatabase can still kill the Access process.
				GetWindowThreadProcessId(new IntPtr(accessApp.hWndAccessApp()), out accessProcessId);
				accessApp.OpenCurrentDatabase(target);
				Microsoft.Office.Interop.Access.Dao.Database cdb = accessApp.CurrentDb();
				accessApp.Visible = true;
				accessApp.DoCmd.RunCommand(Access.AcCommand.acCmdAppMinimize);
				if (currentTaskMethod.Type == "Run Access query / SQL")
				{
					try
					{
						// A failing Execute is rolled back and reported by the inner catch, so
						// control does not reach the outer catch and Access is still closed and
						// quit normally below.
						cdb.BeginTrans();
						cdb.Execute(query);
						cdb.CommitTrans();
						mr.Status = "Active";
						mr.ErrorCode = "0";
						mr.ErrorMessage = "-";
					}
					catch (Exception ex)
					{
						cdb.Rollback();
						mr.Status = "Error";
						mr.ErrorCode = "1";
						mr.ErrorMessage = ex.Message;
					}
				}
				else if (currentTaskMethod.Type.Contains("Transfer Access data"))
				{
					string outputTarget = utils.parseFormula(currentTaskMethod.Parameters[3]);
					Microsoft.Office.Interop.Access.Dao.Recordset rs = cdb.OpenRecordset(query);
					// DAO only reports the full RecordCount after moving to the last record;
					// MoveFirst then rewinds for reading. An empty result has no record to move to.
					if (!rs.EOF)
					{
						rs.MoveLast();
						rs.MoveFirst();
					}
					// With zero records nothing is written and no workbook or text file is
					// created, but the recordset is still closed.
					if (rs.RecordCount > 0)
					{
						if (currentTaskMethod.Type.Contains("Excel"))
						{
							string sheetName;
							sheetName = utils.parseFormula(currentTaskMethod.Parameters[5]);
							string outputRangeStarting = currentTaskMethod.Parameters[6];
							// An empty start cell defaults to A1.
							if (outputRangeStarting == "")
							{
								outputRangeStarting = "A1";
							}
							Excel.Application oXL = new Excel.Application();
							oXL.Visible = true;
							oXL.WindowState = Excel.XlWindowState.xlMinimized;
							GetWindowThreadProcessId(new IntPtr(oXL.Hwnd), out excelProcessId);
							Excel.Workbook theWorkbook;
							// An existing workbook is opened unless it is locked. A new one is
							// first saved at the target path so that the later Save writes to that
							// path.
							if (System.IO.File.Exists(outputTarget))
							{
								if (utils.isFileinUse(outputTarget))
								{
									throw new Exception("Target workbook currently open.");
								}
								theWorkbook = oXL.Workbooks.Open(outputTarget);
							}
							else
							{
								theWorkbook = oXL.Workbooks.Add();
								theWorkbook.SaveAs(outputTarget, AccessMode: Excel.XlSaveAsAccessMode.xlNoChange);
							}
							oXL.WindowState = Excel.XlWindowState.xlMinimized;
							bool workSheetExists = false;
							// Excel collections are 1-based, hence i + 1.
							for (int i = 0; i < theWorkbook.Worksheets.Count; i++)
							{
								if (theWorkbook.Worksheets[i + 1].Name == sheetName)
								{
									workSheetExists = true;
									break;
								}
							}
							if (!workSheetExists)
							{
								// A missing sheet is appended after the last one. With an empty
								// name it keeps Excel's default name, and that name is used for
								// the lookup that follows.
								Excel.Worksheet newSheet = theWorkbook.Worksheets.Add(After: theWorkbook.Sheets[theWorkbook.Sheets.Count]);
								if (sheetName != "")
								{
									newSheet.Name = sheetName;
								}
								else
								{
									sheetName = newSheet.Name;
								}
							}
							Excel.Worksheet targetSheet = theWorkbook.Worksheets[sheetName];
							// Reduces a multi-cell start range to its top-left cell, for example
							// "B2:D9" becomes "$B$2".
							outputRangeStarting = targetSheet.Range[outputRangeStarting].Cells[1, 1].Address;
							targetSheet.Select();
							targetSheet.Range[outputRangeStarting].CopyFromRecordset(rs);
							double maxFilledCells = 0;
							rs.MoveFirst();
							// Finds the largest count of non-empty cells in any of the Fields.Count
							// pasted columns j, taking RecordCount cells down; CopyFromRecordset can
							// leave cells empty.
							for (int j = 0; j < rs.Fields.Count; j++)
							{
								Excel.Range columnRange = targetSheet.Range[targetSheet.Range[outputRangeStarting].Cells[1, 1].Offset[0, j], targetSheet.Range[outputRangeStarting].Cells[1, 1].Offset[rs.RecordCount - 1, j]];
								if (oXL.WorksheetFunction.CountA(columnRange) > maxFilledCells)
								{
									maxFilledCells = oXL.WorksheetFunction.CountA(columnRange);
								}
							}
							// If no column is completely filled, the whole block is cleared and
							// rewritten cell by cell. For example, with 3 records and a largest
							// CountA of 2 the rewrite runs. A field value that throws on read
							// becomes an empty string.
							if (maxFilledCells != rs.RecordCount)
							{
								Excel.Range clearContentRange = targetSheet.Range[targetSheet.Range[outputRangeStarting].Cells[1, 1], targetSheet.Range[outputRangeStarting].Cells[1, 1].Offset[rs.RecordCount - 1, rs.Fields.Count - 1]];
								clearContentRange.ClearContents();
								clearContentRange.Select();
								rs.MoveFirst();
								for (int j = 0; j < rs.RecordCount; j++)
								{
									for (int k = 0; k < rs.Fields.Count; k++)
									{
										try
										{
											clearContentRange.Cells[j + 1, k + 1].Value = rs.Fields[k].Value;
										}
										catch (Exception)
										{
											clearContentRange.Cells[j + 1, k + 1].Value = "";
										}
									}
									rs.MoveNext();
								}
							}
							// Parameters[7] is the header flag for both outputs. Here headers go
							// in the row above the data, so they are skipped when the data starts
							// in row 1.
							if (currentTaskMethod.Parameters[7].ToLower() == "true")
							{
								if (targetSheet.Range[outputRangeStarting].Cells[1, 1].Row != 1)
								{
									for (int j = 0; j < rs.Fields.Count; j++)
									{
										targetSheet.Range[outputRangeStarting].Offset[-1, j].Value = rs.Fields[j].Name;
									}
								}
							}
							// Leaves the written block selected before the workbook is saved.
							targetSheet.Range[targetSheet.Range[outputRangeStarting].Cells[1, 1], targetSheet.Range[outputRangeStarting].Cells[1, 1].Offset[rs.RecordCount - 1, rs.Fields.Count - 1]].Select();
							theWorkbook.Save();
							theWorkbook.Close(false);
							oXL.Quit();
							// Quit alone can leave the Excel process running, so it is killed by
							// the id recorded earlier, unless it has already exited.
							killProcess(excelProcessId);
						}
						else if (currentTaskMethod.Type.Contains("text"))
						{
							// If the file is absent, an empty one is created first, so both writer
							// modes below open an existing file.
							if (!System.IO.File.Exists(outputTarget))
							{
								StreamWriter tempSW = System.IO.File.CreateText(outputTarget);
								tempSW.Flush();
								tempSW.Close();
							}
							// Parameter 8 equal to "true" in any case overwrites the file; any other
							// value appends.
							if (currentTaskMethod.Parameters[8].ToLower() == "true")
							{
								outputFile = new StreamWriter(outputTarget, false);
							}
							else
							{
								outputFile = new StreamWriter(outputTarget, true);
							}
							string delimiter = currentTaskMethod.Parameters[4];
							// An empty delimiter defaults to a tab.
							if (delimiter == "")
							{
								delimiter = "\t";
							}
							if (currentTaskMethod.Parameters[7].ToLower() == "true")
							{
								string fieldHeaders = "";
								for (int j = 0; j < rs.Fields.Count; j++)
								{
									fieldHeaders += rs.Fields[j].Name + delimiter;
								}
								// This drops the trailing delimiter, whatever its length.
								fieldHeaders = fieldHeaders.Substring(0, fieldHeaders.Length - delimiter.Length);
								outputFile.WriteLine(fieldHeaders);
							}
							// A do/while is usable here because RecordCount > 0 guarantees a
							// current row. Each line joins the field values with the delimiter,
							// and a field that throws adds an empty value. For example, values 1
							// and x with "," give "1,x".
							do
							{
								string line = "";
								for (int j = 0; j < rs.Fields.Count; j++)
								{
									try
									{
										line += rs.Fields[j].Value + delimiter;
									}
									catch (Exception)
									{
										line += delimiter;
									}
								}
								line = line.Substring(0, line.Length - delimiter.Length);
								outputFile.WriteLine(line);
								rs.MoveNext();
							} while (!rs.EOF);
							outputFile.Flush();
							outputFile.Close();
						}
					}
					rs.Close();
				}
				accessApp.CloseCurrentDatabase();
				// acQuitSaveAll saves changed database objects before Access quits.
				accessApp.Quit(Access.AcQuitOption.acQuitSaveAll);
				killProcess(accessProcessId);
				// Keeps an Error already set by a failed transaction rather than overwriting it.
				if (mr.Status != "Error")
				{
					mr.Status = "Active";
					mr.ErrorCode = "0";
					mr.ErrorMessage = "-";
				}
			}
			catch (Exception ex)
			{
				// Kills only the applications whose ids were captured, then closes any open text
				// writer before recording the error.
				if (accessProcessId != 0)
				{
					killProcess(accessProcessId);
				}
				if (excelProcessId != 0)
				{
					killProcess(excelProcessId);
				}
				if (outputFile != null)
				{
					outputFile.Close();
				}
				mr.Status = "Error";
				mr.ErrorCode = "1";
				mr.ErrorMessage = ex.Message;
			}
			return mr;
		}
    }
}
