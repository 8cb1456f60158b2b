// Stand-in for Microsoft.Office.Interop.Excel (the Excel program's automation objects), written for CalvaRex:
// the members its "Print Excel data to PDF", "Convert Excel range to screenshot" and "Transfer Excel chart to Word"
// actions call. A sheet or range is published as PDF with PDFsharp (the cells' shown text in a grid); pictures of
// ranges and charts need Excel's own drawing engine, so those calls fail with a COMException as Excel does when it
// cannot do a thing.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using OfficeOpenXml.Drawing.Chart;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;

namespace Microsoft.Office.Interop.Excel
{
    public partial class Worksheet
    {
        /// <summary>The block from the first to the last used cell (A1 on an empty sheet).</summary>
        public Range UsedRange
        {
            get
            {
                OfficeOpenXml.ExcelAddressBase dimension = Sheet.Dimension;
                if (dimension == null)
                {
                    return new Range(this, 1, 1, 1, 1);
                }
                return new Range(this, dimension.Start.Row, dimension.Start.Column, dimension.End.Row, dimension.End.Column);
            }
        }

        /// <summary>Without an index, the sheet's charts; with a name or a number from 1, that chart.</summary>
        public object ChartObjects(object Index = null)
        {
            if (Index == null)
            {
                return new ChartObjects(this);
            }
            List<ExcelChart> charts = Sheet.Drawings.OfType<ExcelChart>().ToList();
            ExcelChart chart = Index is string ? charts.FirstOrDefault(x => x.Name == (string)Index) : charts.ElementAtOrDefault(Convert.ToInt32(Index) - 1);
            if (chart == null)
            {
                throw new COMException("Unable to get the ChartObjects property of the Worksheet class", unchecked((int)0x800A03EC));
            }
            return new ChartObject(this, chart);
        }

        /// <summary>Publishes the used range of the sheet as a PDF file.</summary>
        public void ExportAsFixedFormat(XlFixedFormatType Type, object Filename = null)
        {
            UsedRange.ExportAsFixedFormat(Type, Filename);
        }
    }

    public partial class Range
    {
        /// <summary>Publishes the range as a PDF file: the cells' shown text in a grid, on as many A4 pages as it takes.</summary>
        public void ExportAsFixedFormat(XlFixedFormatType Type, object Filename = null)
        {
            if (GlobalFontSettings.FallbackFontResolver == null)
            {
                GlobalFontSettings.FallbackFontResolver = new PdfSharp.Snippets.Font.FailsafeFontResolver();
            }
            XFont font = new XFont("Arial", 10);
            double margin = 40;
            double rowHeight = font.Height * 1.5;
            PdfDocument pdf = new PdfDocument();
            PdfPage page = pdf.AddPage();
            page.Size = PdfSharp.PageSize.A4;
            XGraphics graphics = XGraphics.FromPdfPage(page);

            // Each column is as wide as its widest text; a grid wider than the page is narrowed to fit it.
            string[,] texts = new string[Row2 - Row1 + 1, Col2 - Col1 + 1];
            double[] widths = new double[Col2 - Col1 + 1];
            for (int row = Row1; row <= Row2; row++)
            {
                for (int column = Col1; column <= Col2; column++)
                {
                    string text = this[row - Row1 + 1, column - Col1 + 1].Text;
                    texts[row - Row1, column - Col1] = text;
                    widths[column - Col1] = Math.Max(widths[column - Col1], Math.Max(30, graphics.MeasureString(text, font).Width + 8));
                }
            }
            double scale = Math.Min(1, (page.Width.Point - 2 * margin) / widths.Sum());

            double y = margin;
            XPen pen = new XPen(XColors.Gray, 0.5);
            for (int row = 0; row < texts.GetLength(0); row++)
            {
                if (y + rowHeight > page.Height.Point - margin)
                {
                    graphics.Dispose();
                    page = pdf.AddPage();
                    page.Size = PdfSharp.PageSize.A4;
                    graphics = XGraphics.FromPdfPage(page);
                    y = margin;
                }
                double x = margin;
                for (int column = 0; column < texts.GetLength(1); column++)
                {
                    XRect cell = new XRect(x, y, widths[column] * scale, rowHeight);
                    graphics.DrawRectangle(pen, cell);
                    graphics.DrawString(texts[row, column], font, XBrushes.Black, new XRect(cell.X + 4, cell.Y, cell.Width - 4, cell.Height), XStringFormats.CenterLeft);
                    x += cell.Width;
                }
                y += rowHeight;
            }
            graphics.Dispose();
            pdf.Save((string)Filename);
        }

        /// <summary>Copies a picture of the range to the clipboard; drawing it needs the Excel program.</summary>
        public void CopyPicture(XlPictureAppearance Appearance = XlPictureAppearance.xlScreen, XlCopyPictureFormat Format = XlCopyPictureFormat.xlPicture)
        {
            throw new COMException("CopyPicture method of Range class failed: drawing a picture of cells needs the Excel program.");
        }

        /// <summary>Distance in points from column A to the range (column widths as Excel shows them).</summary>
        public double Left
        {
            get { return columnPoints(1, Col1 - 1); }
        }

        /// <summary>Distance in points from row 1 to the range.</summary>
        public double Top
        {
            get { return rowPoints(1, Row1 - 1); }
        }

        public double Width
        {
            get { return columnPoints(Col1, Col2); }
        }

        public double Height
        {
            get { return rowPoints(Row1, Row2); }
        }

        private double columnPoints(int first, int last)
        {
            double points = 0;
            for (int column = first; column <= last; column++)
            {
                // A width in characters of the standard font, 7 pixels each plus 5 pixels of padding, at 0.75 points a pixel.
                points += (Grid.Column(column).Width * 7 + 5) * 0.75;
            }
            return points;
        }

        private double rowPoints(int first, int last)
        {
            double points = 0;
            for (int row = first; row <= last; row++)
            {
                points += Grid.Row(row).Height;
            }
            return points;
        }
    }

    /// <summary>The charts of a sheet.</summary>
    public class ChartObjects
    {
        private readonly Worksheet sheet;

        internal ChartObjects(Worksheet sheet)
        {
            this.sheet = sheet;
        }

        /// <summary>Adds an empty chart; placing charts needs the Excel program.</summary>
        public ChartObject Add(double Left, double Top, double Width, double Height)
        {
            throw new COMException("Add method of ChartObjects class failed: drawing charts needs the Excel program.");
        }
    }

    /// <summary>A chart placed on a sheet.</summary>
    public class ChartObject
    {
        private readonly Worksheet sheet;
        private readonly ExcelChart chart;

        internal ChartObject(Worksheet sheet, ExcelChart chart)
        {
            this.sheet = sheet;
            this.chart = chart;
        }

        public Chart Chart
        {
            get { return new Chart(); }
        }

        /// <summary>Makes the chart the active one; there is no window here.</summary>
        public void Activate()
        {
        }

        public void Delete()
        {
            sheet.Sheet.Drawings.Remove(chart);
        }
    }

    /// <summary>The chart itself. Drawing it needs Excel's chart engine, which this stand-in does not have.</summary>
    public class Chart
    {
        public void Paste(object Type = null)
        {
            throw new COMException("Paste method of Chart class failed: drawing charts needs the Excel program.");
        }

        public bool Export(string Filename, object FilterName = null, object Interactive = null)
        {
            throw new COMException("Export method of Chart class failed: drawing a chart as a picture needs the Excel program.");
        }
    }

    public enum XlFixedFormatType
    {
        xlTypePDF = 0,
        xlTypeXPS = 1
    }

    public enum XlPictureAppearance
    {
        xlScreen = 1,
        xlPrinter = 2
    }

    public enum XlCopyPictureFormat
    {
        xlPicture = -4147,
        xlBitmap = 2
    }
}
