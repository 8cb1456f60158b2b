// Stand-in for Microsoft.Office.Interop.Excel (the Excel program's automation objects), written for CalvaRex:
// only the members CalvaRex calls. Workbooks, sheets and cell values are handed on to EPPlus, so Excel jobs open,
// read, write and save real .xlsx files. What needs Excel's own engine (running macros, refreshing external data)
// fails with a COMException, as Excel does when it cannot do a thing, rather than reporting work that was not done.
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using OfficeOpenXml;

namespace Microsoft.Office.Interop.Excel
{
    /// <summary>The Excel program: one instance per job, holding the workbooks it opened.</summary>
    public class Application
    {
        internal readonly List<_Workbook> OpenWorkbooks = new List<_Workbook>();

        /// <summary>The range of the last Copy, which PasteSpecial pastes.</summary>
        internal Range Clipboard;

        public Application()
        {
            Workbooks = new Workbooks(this);
            WorksheetFunction = new WorksheetFunction();
        }

        public Workbooks Workbooks { get; }

        public WorksheetFunction WorksheetFunction { get; }

        public bool Visible { get; set; }

        public bool DisplayAlerts { get; set; }

        public XlWindowState WindowState { get; set; }

        /// <summary>The main window's handle; this stand-in has no window, so 0.</summary>
        public int Hwnd
        {
            get { return 0; }
        }

        /// <summary>Runs a VBA macro. Only Excel can run one, so this fails the way a missing macro does.</summary>
        public object Run(object Macro, object Arg1 = null)
        {
            throw new COMException("Cannot run the macro '" + Macro + "': running VBA macros needs the Excel program.");
        }

        /// <summary>Recalculates every formula in the open workbooks (EPPlus's calculation engine).</summary>
        public void Calculate()
        {
            foreach (_Workbook workbook in OpenWorkbooks)
            {
                workbook.Package.Workbook.Calculate();
            }
        }

        /// <summary>Closes every workbook still open, without saving.</summary>
        public void Quit()
        {
            foreach (_Workbook workbook in OpenWorkbooks.ToArray())
            {
                workbook.Close(false);
            }
        }
    }

    /// <summary>The workbooks open in one Excel instance.</summary>
    public class Workbooks
    {
        private readonly Application application;

        internal Workbooks(Application application)
        {
            this.application = application;
        }

        /// <summary>Opens an .xlsx/.xlsm file. UpdateLinks and ReadOnly are accepted; the file is read into memory either way.</summary>
        public Workbook Open(string Filename, object UpdateLinks = null, object ReadOnly = null)
        {
            if (!File.Exists(Filename))
            {
                throw new COMException("'" + Filename + "' could not be found.");
            }
            ExcelPackage package;
            try
            {
                package = new ExcelPackage(new FileInfo(Filename));
            }
            catch (Exception ex)
            {
                throw new COMException("'" + Filename + "' could not be opened as an .xlsx workbook: " + ex.Message);
            }
            return new Workbook(application, package, Filename);
        }

        /// <summary>A new workbook with one sheet, Sheet1, not yet saved anywhere.</summary>
        public Workbook Add(object Template = null)
        {
            ExcelPackage package = new ExcelPackage();
            package.Workbook.Worksheets.Add("Sheet1");
            return new Workbook(application, package, null);
        }
    }

    /// <summary>A workbook. Excel's type library names it both _Workbook and Workbook; the code uses both.</summary>
    public class _Workbook
    {
        internal readonly ExcelPackage Package;
        private string path;

        internal _Workbook(Application application, ExcelPackage package, string path)
        {
            Application = application;
            Package = package;
            this.path = path;
            application.OpenWorkbooks.Add(this);
        }

        public Application Application { get; }

        public Sheets Worksheets
        {
            get { return new Sheets(this); }
        }

        public Sheets Sheets
        {
            get { return Worksheets; }
        }

        /// <summary>Brings the workbook to the front; there is no window here.</summary>
        public void Activate()
        {
        }

        public void Save()
        {
            Package.SaveAs(new FileInfo(path));
        }

        /// <summary>Saves as an .xlsx package under Filename, which later Save calls then write to. The other arguments are accepted and ignored.</summary>
        public void SaveAs(object Filename, object FileFormat = null, object Password = null, object WriteResPassword = null,
            object ReadOnlyRecommended = null, object CreateBackup = null, XlSaveAsAccessMode AccessMode = XlSaveAsAccessMode.xlNoChange,
            object ConflictResolution = null, object AddToMru = null, object TextCodepage = null, object TextVisualLayout = null, object Local = null)
        {
            path = (string)Filename;
            Save();
        }

        /// <summary>Closes the workbook, saving it first when SaveChanges is true.</summary>
        public void Close(object SaveChanges = null)
        {
            if (true.Equals(SaveChanges))
            {
                Save();
            }
            Application.OpenWorkbooks.Remove(this);
            Package.Dispose();
        }

        /// <summary>Refreshes external data (queries, connections, pivot caches). Only Excel can fetch that data, so this fails
        /// rather than let the workbook be saved as if refreshed.</summary>
        public void RefreshAll()
        {
            throw new COMException("Refreshing external data needs the Excel program.");
        }
    }

    /// <summary>A workbook (see _Workbook).</summary>
    public class Workbook : _Workbook
    {
        internal Workbook(Application application, ExcelPackage package, string path)
            : base(application, package, path)
        {
        }
    }

    /// <summary>The sheets of a workbook, counted from 1.</summary>
    public class Sheets
    {
        private readonly _Workbook workbook;

        internal Sheets(_Workbook workbook)
        {
            this.workbook = workbook;
        }

        private ExcelWorksheets All
        {
            get { return workbook.Package.Workbook.Worksheets; }
        }

        public int Count
        {
            get { return All.Count; }
        }

        /// <summary>The sheet with this 1-based number or this name; late-bound, as the interop hands it back.</summary>
        public dynamic this[object Index]
        {
            get
            {
                ExcelWorksheet sheet = null;
                if (Index is string)
                {
                    sheet = All[(string)Index];
                }
                else if (Convert.ToInt32(Index) >= 1 && Convert.ToInt32(Index) <= All.Count)
                {
                    sheet = All[Convert.ToInt32(Index)];
                }
                if (sheet == null)
                {
                    throw new COMException("Invalid index.", unchecked((int)0x8002000B));
                }
                return new Worksheet(workbook, sheet);
            }
        }

        /// <summary>Adds a sheet named SheetN (the first free N), after the sheet given, else at the end.</summary>
        public Worksheet Add(object After = null)
        {
            int number = All.Count + 1;
            while (All["Sheet" + number] != null)
            {
                number++;
            }
            ExcelWorksheet sheet = All.Add("Sheet" + number);
            if (After is Worksheet)
            {
                All.MoveAfter(sheet.Name, ((Worksheet)After).Name);
            }
            return new Worksheet(workbook, sheet);
        }
    }

    /// <summary>
    /// Lets a late-bound call use a property the way COM does: rng.Cells(1, 1), rng.Offset(1, 0), sht.Range("A1") and
    /// rng.Rows.Count() read the property and, given arguments, index it.
    /// </summary>
    public abstract class LateBound : DynamicObject
    {
        public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
        {
            System.Reflection.PropertyInfo property = GetType().GetProperty(binder.Name);
            if (property == null)
            {
                return base.TryInvokeMember(binder, args, out result);
            }
            result = property.GetValue(this);
            if (args.Length > 0)
            {
                result = ((dynamic)result)[args[0], args.Length > 1 ? args[1] : null];
            }
            return true;
        }
    }

    /// <summary>A worksheet.</summary>
    public partial class Worksheet : LateBound
    {
        internal readonly _Workbook Workbook;
        internal readonly ExcelWorksheet Sheet;

        internal Worksheet(_Workbook workbook, ExcelWorksheet sheet)
        {
            Workbook = workbook;
            Sheet = sheet;
        }

        public string Name
        {
            get { return Sheet.Name; }
            set { Sheet.Name = value; }
        }

        /// <summary>Range["B2"], Range["A1:C9"], Range["A:A"], or Range[cell1, cell2] for the block between two cells or addresses.</summary>
        public RangeIndexer Range
        {
            get
            {
                return new RangeIndexer((cell1, cell2) =>
                {
                    Range first = ToRange(cell1);
                    if (cell2 == null)
                    {
                        return first;
                    }
                    Range second = ToRange(cell2);
                    return new Range(this, Math.Min(first.Row1, second.Row1), Math.Min(first.Col1, second.Col1),
                        Math.Max(first.Row2, second.Row2), Math.Max(first.Col2, second.Col2));
                });
            }
        }

        private Range ToRange(object cell)
        {
            if (cell is Range)
            {
                return (Range)cell;
            }
            ExcelAddress address = new ExcelAddress((string)cell);
            return new Range(this, address.Start.Row, address.Start.Column, address.End.Row, address.End.Column);
        }

        /// <summary>Makes the sheet the selected one; there is no window here.</summary>
        public void Select()
        {
        }

        /// <summary>Makes the sheet the active one; there is no window here.</summary>
        public void Activate()
        {
        }

        public void Delete()
        {
            Workbook.Package.Workbook.Worksheets.Delete(Sheet);
        }
    }

    /// <summary>One of Excel's parameterised properties that hand back a range: Worksheet.Range[...] and Range.Offset[...].</summary>
    public class RangeIndexer
    {
        private readonly Func<object, object, Range> get;

        internal RangeIndexer(Func<object, object, Range> get)
        {
            this.get = get;
        }

        public Range this[object first, object second = null]
        {
            get { return get(first, second); }
        }
    }

    /// <summary>A block of cells on one sheet, rows Row1..Row2 and columns Col1..Col2, counted from 1 as in Excel.</summary>
    public partial class Range : LateBound
    {
        private enum Unit { Cells, Rows, Columns }

        internal readonly Worksheet Sheet;
        internal readonly int Row1, Col1, Row2, Col2;
        private readonly Unit unit;

        internal Range(Worksheet sheet, int row1, int col1, int row2, int col2)
            : this(sheet, row1, col1, row2, col2, Unit.Cells)
        {
        }

        private Range(Worksheet sheet, int row1, int col1, int row2, int col2, Unit unit)
        {
            if (row1 < 1 || col1 < 1 || row2 > ExcelPackage.MaxRows || col2 > ExcelPackage.MaxColumns)
            {
                throw new COMException("Application-defined or object-defined error", unchecked((int)0x800A03EC));
            }
            Sheet = sheet;
            Row1 = row1;
            Col1 = col1;
            Row2 = row2;
            Col2 = col2;
            this.unit = unit;
        }

        internal ExcelWorksheet Grid
        {
            get { return Sheet.Sheet; }
        }

        internal ExcelRange Block
        {
            get { return Grid.Cells[Row1, Col1, Row2, Col2]; }
        }

        /// <summary>The cell at row, column counted from this range's top-left cell (1, 1).</summary>
        public Range this[object RowIndex, object ColumnIndex]
        {
            get
            {
                int row = Row1 + Convert.ToInt32(RowIndex) - 1;
                int column = Col1 + Convert.ToInt32(ColumnIndex) - 1;
                return new Range(Sheet, row, column, row, column);
            }
        }

        public Range Cells
        {
            get { return new Range(Sheet, Row1, Col1, Row2, Col2, Unit.Cells); }
        }

        public Range Rows
        {
            get { return new Range(Sheet, Row1, Col1, Row2, Col2, Unit.Rows); }
        }

        public Range Columns
        {
            get { return new Range(Sheet, Row1, Col1, Row2, Col2, Unit.Columns); }
        }

        /// <summary>Cells, rows or columns, according to how the range was reached.</summary>
        public int Count
        {
            get
            {
                int rows = Row2 - Row1 + 1;
                int columns = Col2 - Col1 + 1;
                return unit == Unit.Rows ? rows : unit == Unit.Columns ? columns : checked(rows * columns);
            }
        }

        /// <summary>Offset[rows, columns]: the same-sized range moved by that many rows and columns.</summary>
        public RangeIndexer Offset
        {
            get
            {
                return new RangeIndexer((rows, columns) => new Range(Sheet, Row1 + Convert.ToInt32(rows), Col1 + Convert.ToInt32(columns),
                    Row2 + Convert.ToInt32(rows), Col2 + Convert.ToInt32(columns)));
            }
        }

        public int Row
        {
            get { return Row1; }
        }

        /// <summary>The absolute address, "$B$2" or "$A$1:$C$3".</summary>
        public string Address
        {
            get
            {
                return Row1 == Row2 && Col1 == Col2 ? ExcelCellBase.GetAddress(Row1, Col1, true) : ExcelCellBase.GetAddress(Row1, Col1, Row2, Col2, true);
            }
        }

        /// <summary>
        /// A cell's value, or for several cells a 1-based object[rows, columns]. Setting a single value sets every cell and
        /// reads a string as Excel reads typed input (number, TRUE/FALSE, date, "=formula"); a 2-D array sets cell by cell.
        /// </summary>
        public dynamic Value
        {
            get
            {
                if (Row1 == Row2 && Col1 == Col2)
                {
                    return Grid.GetValue(Row1, Col1);
                }
                object[,] values = (object[,])Array.CreateInstance(typeof(object), new[] { Row2 - Row1 + 1, Col2 - Col1 + 1 }, new[] { 1, 1 });
                for (int row = Row1; row <= Row2; row++)
                {
                    for (int column = Col1; column <= Col2; column++)
                    {
                        values[row - Row1 + 1, column - Col1 + 1] = Grid.GetValue(row, column);
                    }
                }
                return values;
            }
            set
            {
                string text = value as string;
                if (text != null && text.StartsWith("="))
                {
                    // One formula over several cells moves its relative references cell by cell, as in Excel.
                    Block.Formula = text.Substring(1);
                    Block.Calculate();
                    return;
                }
                Array values = value is Array && ((Array)value).Rank == 2 ? (Array)value : null;
                for (int row = Row1; row <= Row2; row++)
                {
                    for (int column = Col1; column <= Col2; column++)
                    {
                        object cellValue = values == null ? value : values.GetValue(values.GetLowerBound(0) + row - Row1, values.GetLowerBound(1) + column - Col1);
                        Enter(Grid.Cells[row, column], cellValue);
                    }
                }
            }
        }

        /// <summary>The top-left cell's formula ("=A1*2"), or its text when it holds none; setting it is like typing it in every cell.</summary>
        public string Formula
        {
            get
            {
                ExcelRange cell = Grid.Cells[Row1, Col1];
                return cell.Formula != "" ? "=" + cell.Formula : cell.Text;
            }
            set
            {
                Value = value;
            }
        }

        /// <summary>The top-left cell's value as displayed, with its number format (TRUE/FALSE for a logical value).</summary>
        public string Text
        {
            get
            {
                object value = Grid.GetValue(Row1, Col1);
                return value is bool ? value.ToString().ToUpperInvariant() : Grid.Cells[Row1, Col1].Text;
            }
        }

        /// <summary>Ctrl+Up from the top-left cell: the edge of the filled block above, else the next filled cell above, else row 1.</summary>
        public Range End(XlDirection Direction)
        {
            int row = Row1;
            if (row > 1 && Filled(row) && Filled(row - 1))
            {
                while (row > 1 && Filled(row - 1))
                {
                    row--;
                }
            }
            else
            {
                int lastRow = Grid.Dimension == null ? 1 : Grid.Dimension.End.Row;
                row = Math.Max(1, Math.Min(row - 1, lastRow));
                while (row > 1 && !Filled(row))
                {
                    row--;
                }
            }
            return new Range(Sheet, row, Col1, row, Col1);
        }

        private bool Filled(int row)
        {
            return Grid.GetValue(row, Col1) != null || Grid.Cells[row, Col1].Formula != "";
        }

        /// <summary>Puts the range on the clipboard for a later PasteSpecial.</summary>
        public void Copy()
        {
            Sheet.Workbook.Application.Clipboard = this;
        }

        /// <summary>
        /// Pastes the copied range here: at this range's top-left cell, repeated over this range when it is a whole multiple
        /// of the copied one. All pastes everything, Values the values (formula results), Formulas formulas and constants,
        /// Formats the formats only. Blank copied cells blank the cells they land on. Only the None operation exists here.
        /// </summary>
        public void PasteSpecial(XlPasteType Paste = XlPasteType.xlPasteAll, XlPasteSpecialOperation Operation = XlPasteSpecialOperation.xlPasteSpecialOperationNone,
            object SkipBlanks = null, object Transpose = null)
        {
            Range source = Sheet.Workbook.Application.Clipboard;
            if (source == null)
            {
                throw new COMException("PasteSpecial method of Range class failed", unchecked((int)0x800A03EC));
            }
            int rows = source.Row2 - source.Row1 + 1;
            int columns = source.Col2 - source.Col1 + 1;
            int down = (Row2 - Row1 + 1) % rows == 0 ? (Row2 - Row1 + 1) / rows : 1;
            int across = (Col2 - Col1 + 1) % columns == 0 ? (Col2 - Col1 + 1) / columns : 1;
            for (int i = 0; i < down; i++)
            {
                for (int j = 0; j < across; j++)
                {
                    Range target = new Range(Sheet, Row1 + i * rows, Col1 + j * columns, Row1 + i * rows + rows - 1, Col1 + j * columns + columns - 1);
                    target.PasteFrom(source, Paste);
                }
            }
        }

        private void PasteFrom(Range source, XlPasteType paste)
        {
            if (paste == XlPasteType.xlPasteAll)
            {
                source.Block.Copy(Block);
                return;
            }
            if (paste == XlPasteType.xlPasteFormats)
            {
                // EPPlus copies formats only together with contents, so this range's own contents are put back afterwards.
                List<KeyValuePair<ExcelCellAddress, object>> own = Contents(true);
                source.Block.Copy(Block);
                ClearContents();
                foreach (KeyValuePair<ExcelCellAddress, object> cell in own)
                {
                    Restore(Grid.Cells[cell.Key.Row, cell.Key.Column], cell.Value);
                }
                return;
            }
            // The copied cells are read before anything is written, in case source and target overlap.
            List<KeyValuePair<ExcelCellAddress, object>> contents = source.Contents(paste == XlPasteType.xlPasteFormulas);
            ClearContents();
            foreach (KeyValuePair<ExcelCellAddress, object> cell in contents)
            {
                Restore(Grid.Cells[Row1 + cell.Key.Row - source.Row1, Col1 + cell.Key.Column - source.Col1], cell.Value);
            }
            if (paste == XlPasteType.xlPasteFormulas)
            {
                Block.Calculate();
            }
        }

        /// <summary>The filled cells' values, or with formulas their formulas in R1C1 form (a Formula, so relative references move when put elsewhere).</summary>
        private List<KeyValuePair<ExcelCellAddress, object>> Contents(bool formulas)
        {
            List<KeyValuePair<ExcelCellAddress, object>> contents = new List<KeyValuePair<ExcelCellAddress, object>>();
            foreach (ExcelRangeBase cell in Block)
            {
                object content = formulas && cell.Formula != "" ? new FormulaR1C1(cell.FormulaR1C1) : cell.Value;
                if (content != null)
                {
                    contents.Add(new KeyValuePair<ExcelCellAddress, object>(new ExcelCellAddress(cell.Start.Row, cell.Start.Column), content));
                }
            }
            return contents;
        }

        private static void Restore(ExcelRange cell, object content)
        {
            if (content is FormulaR1C1)
            {
                cell.FormulaR1C1 = ((FormulaR1C1)content).Text;
            }
            else
            {
                Put(cell, content);
            }
        }

        private class FormulaR1C1
        {
            public readonly string Text;

            public FormulaR1C1(string text)
            {
                Text = text;
            }
        }

        /// <summary>Clears values, formulas and formats.</summary>
        public void Clear()
        {
            Block.Clear();
        }

        /// <summary>Clears values and formulas, keeping formats.</summary>
        public void ClearContents()
        {
            foreach (ExcelCellAddress cell in Stored())
            {
                Grid.Cells[cell.Row, cell.Column].Value = null;
            }
        }

        /// <summary>Clears formats, keeping values and formulas.</summary>
        public void ClearFormats()
        {
            foreach (ExcelCellAddress cell in Stored())
            {
                Grid.Cells[cell.Row, cell.Column].StyleID = 0;
            }
        }

        /// <summary>The cells of the range that EPPlus stores (those with a value, formula or format); the rest are blank.</summary>
        private List<ExcelCellAddress> Stored()
        {
            List<ExcelCellAddress> cells = new List<ExcelCellAddress>();
            foreach (ExcelRangeBase cell in Block)
            {
                cells.Add(new ExcelCellAddress(cell.Start.Row, cell.Start.Column));
            }
            return cells;
        }

        /// <summary>Selects the range; there is no window here.</summary>
        public void Select()
        {
        }

        /// <summary>
        /// Writes a recordset (ADODB or DAO: read late-bound through Fields, EOF and MoveNext) from its current record to
        /// its end, one row per record from this range's top-left cell, without headers. Returns the number of records.
        /// </summary>
        public int CopyFromRecordset(object Data)
        {
            dynamic recordset = Data;
            int fields = recordset.Fields.Count;
            int row = Row1;
            while (!recordset.EOF)
            {
                for (int i = 0; i < fields; i++)
                {
                    Put(Grid.Cells[row, Col1 + i], recordset.Fields[i].Value);
                }
                row++;
                recordset.MoveNext();
            }
            return row - Row1;
        }

        /// <summary>Enters a value as Excel does through Value: a string is read like typed input (number, TRUE/FALSE, date).</summary>
        private static void Enter(ExcelRange cell, object value)
        {
            string text = value as string;
            if (text != null)
            {
                double number;
                bool truth;
                DateTime date;
                if (double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out number))
                {
                    value = number;
                }
                else if (bool.TryParse(text, out truth))
                {
                    value = truth;
                }
                else if (DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.None, out date))
                {
                    value = date;
                }
            }
            Put(cell, value);
        }

        /// <summary>Stores a value as it is: DBNull and "" leave the cell empty, and a date gets a date format if the cell has none.</summary>
        private static void Put(ExcelRange cell, object value)
        {
            if (value is DBNull || "".Equals(value))
            {
                value = null;
            }
            cell.Value = value;
            if (value is DateTime && cell.Style.Numberformat.NumFmtID == 0)
            {
                cell.Style.Numberformat.Format = ((DateTime)value).TimeOfDay == TimeSpan.Zero ? "mm-dd-yy" : "m/d/yy h:mm";
            }
        }
    }

    /// <summary>Excel's worksheet functions, as far as CalvaRex calls them.</summary>
    public class WorksheetFunction
    {
        /// <summary>COUNTA: the cells of a range that hold a value or a formula.</summary>
        public double CountA(object Arg1)
        {
            double count = 0;
            foreach (ExcelRangeBase cell in ((Range)Arg1).Block)
            {
                if (cell.Value != null || cell.Formula != "")
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>TEXT: a cell's value formatted with an Excel number format (evaluated by EPPlus's TEXT).</summary>
        public string Text(object Arg1, string Arg2)
        {
            Range cell = (Range)Arg1;
            return Convert.ToString(cell.Grid.Calculate("TEXT(" + cell.Address + ",\"" + Arg2.Replace("\"", "\"\"") + "\")"));
        }
    }

    public enum XlWindowState
    {
        xlMinimized = -4140
    }

    public enum XlSaveAsAccessMode
    {
        xlNoChange = 1
    }

    public enum XlDirection
    {
        xlUp = -4162
    }

    public enum XlPasteType
    {
        xlPasteAll = -4104,
        xlPasteFormats = -4122,
        xlPasteFormulas = -4123,
        xlPasteValues = -4163
    }

    public enum XlPasteSpecialOperation
    {
        xlPasteSpecialOperationNone = -4142
    }
}
