// Stand-in for Microsoft.Office.Interop.Word (the Word program's automation objects), written for CalvaRex:
// the document content members its Word actions call. The text of a .docx file is read and changed with
// DocumentFormat.OpenXml and a PDF of it is written with PDFsharp; pictures are plain (nothing happens), and
// updating fields and links fails saying that it needs the Word program.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;

namespace Microsoft.Office.Interop.Word
{
    public partial class Application
    {
        /// <summary>Ends Word; here there is no program to end.</summary>
        public void Quit(ref object SaveChanges, ref object OriginalFormat, ref object RouteDocument)
        {
        }
    }

    public partial class Document
    {
        private WordprocessingDocument package;

        /// <summary>The body of the .docx file, opened for changes on first use.</summary>
        internal Body Body
        {
            get
            {
                if (package == null)
                {
                    package = WordprocessingDocument.Open(fileName, true, new OpenSettings { AutoSave = false });
                }
                return package.MainDocumentPart.Document.Body;
            }
        }

        /// <summary>The whole text of the document.</summary>
        public Range Content
        {
            get { return new Range(this, null, 0, 0); }
        }

        public Tables Tables
        {
            get { return new Tables(this); }
        }

        public InlineShapes InlineShapes
        {
            get { return new InlineShapes(); }
        }

        public Fields Fields
        {
            get { return new Fields(); }
        }

        /// <summary>Writes the changes back to the file.</summary>
        public void Save()
        {
            if (package != null)
            {
                package.Save();
            }
        }

        public void Close(ref object SaveChanges, ref object OriginalFormat, ref object RouteDocument)
        {
            if (SaveChanges is WdSaveOptions && (WdSaveOptions)SaveChanges == WdSaveOptions.wdSaveChanges)
            {
                Save();
            }
            if (package != null)
            {
                package.Dispose();
                package = null;
            }
        }

        /// <summary>
        /// Writes the document as a PDF file: the text of its paragraphs, and of its tables a row a line,
        /// on A4 pages. Layout and formatting are not taken over.
        /// </summary>
        public void ExportAsFixedFormat(string OutputFileName, WdExportFormat ExportFormat)
        {
            List<string> lines = new List<string>();
            foreach (OpenXmlElement element in Body.Elements())
            {
                if (element is Paragraph)
                {
                    lines.Add(Range.paragraphText((Paragraph)element));
                }
                else if (element is DocumentFormat.OpenXml.Wordprocessing.Table)
                {
                    foreach (TableRow row in element.Elements<TableRow>())
                    {
                        lines.Add(string.Join("    ", row.Elements<TableCell>().Select(cell => cell.InnerText)));
                    }
                }
            }

            if (GlobalFontSettings.FallbackFontResolver == null)
            {
                GlobalFontSettings.FallbackFontResolver = new PdfSharp.Snippets.Font.FailsafeFontResolver();
            }
            XFont font = new XFont("Arial", 11);
            double margin = 56;
            PdfDocument pdf = new PdfDocument();
            PdfPage page = null;
            XGraphics graphics = null;
            double y = 0;
            foreach (string line in lines)
            {
                // Each paragraph is broken into lines at spaces so that it fits the page width.
                List<string> pieces = new List<string>();
                string current = "";
                foreach (string word in line.Split(' '))
                {
                    string candidate = current == "" ? word : current + " " + word;
                    if (current != "" && graphics != null && graphics.MeasureString(candidate, font).Width > page.Width.Point - 2 * margin)
                    {
                        pieces.Add(current);
                        current = word;
                    }
                    else
                    {
                        current = candidate;
                    }
                }
                pieces.Add(current);
                foreach (string piece in pieces)
                {
                    if (page == null || y + font.Height > page.Height.Point - margin)
                    {
                        if (graphics != null)
                        {
                            graphics.Dispose();
                        }
                        page = pdf.AddPage();
                        page.Size = PdfSharp.PageSize.A4;
                        graphics = XGraphics.FromPdfPage(page);
                        y = margin;
                    }
                    graphics.DrawString(piece, font, XBrushes.Black, margin, y + font.Height);
                    y += font.Height * 1.2;
                }
            }
            if (page == null)
            {
                pdf.AddPage().Size = PdfSharp.PageSize.A4;
            }
            if (graphics != null)
            {
                graphics.Dispose();
            }
            pdf.Save(OutputFileName);
        }
    }

    /// <summary>
    /// A stretch of the document: the whole document (no paragraph), its end after a collapse, or a
    /// part of one paragraph's text.
    /// </summary>
    public class Range
    {
        internal readonly Document document;
        internal Paragraph paragraph;
        internal int start;
        internal int length;
        internal bool atEnd;

        internal Range(Document document, Paragraph paragraph, int start, int length)
        {
            this.document = document;
            this.paragraph = paragraph;
            this.start = start;
            this.length = length;
        }

        public Find Find
        {
            get { return new Find(this); }
        }

        public string Text
        {
            get
            {
                if (paragraph == null)
                {
                    return atEnd ? "" : string.Join("\r", document.Body.Descendants<Paragraph>().Select(paragraphText));
                }
                return paragraphText(paragraph).Substring(start, length);
            }
            set
            {
                string text = paragraphText(paragraph);
                setParagraphText(paragraph, text.Substring(0, start) + value + text.Substring(start + length));
                length = value.Length;
            }
        }

        /// <summary>Shrinks the range to its start or its end.</summary>
        public void Collapse(ref object Direction)
        {
            bool toEnd = Direction is WdCollapseDirection && (WdCollapseDirection)Direction == WdCollapseDirection.wdCollapseEnd;
            if (paragraph == null)
            {
                atEnd = toEnd;
            }
            else if (toEnd)
            {
                start = start + length;
            }
            length = 0;
        }

        internal static string paragraphText(Paragraph paragraph)
        {
            return string.Concat(paragraph.Descendants<Text>().Select(text => text.Text));
        }

        /// <summary>
        /// Puts the text into the paragraph's first text element and empties the others, so a changed
        /// paragraph keeps the formatting of its first run.
        /// </summary>
        internal static void setParagraphText(Paragraph paragraph, string value)
        {
            List<Text> texts = paragraph.Descendants<Text>().ToList();
            if (texts.Count == 0)
            {
                paragraph.AppendChild(new Run(new Text(value) { Space = SpaceProcessingModeValues.Preserve }));
                return;
            }
            texts[0].Text = value;
            texts[0].Space = SpaceProcessingModeValues.Preserve;
            for (int i = 1; i < texts.Count; i++)
            {
                texts[i].Remove();
            }
        }
    }

    /// <summary>Find and replace within a range.</summary>
    public class Find
    {
        private readonly Range range;

        internal Find(Range range)
        {
            this.range = range;
        }

        /// <summary>
        /// Looks for FindText paragraph by paragraph (MatchCase is followed; the other options are not).
        /// wdReplaceAll replaces every hit with ReplaceWith, wdReplaceOne the first; wdReplaceNone narrows
        /// the range to the first hit. Returns whether the text was found.
        /// </summary>
        public bool Execute(ref object FindText, ref object MatchCase, ref object MatchWholeWord, ref object MatchWildcards,
            ref object MatchSoundsLike, ref object MatchAllWordForms, ref object Forward, ref object Wrap, ref object Format,
            ref object ReplaceWith, ref object Replace, ref object MatchKashida, ref object MatchDiacritics,
            ref object MatchAlefHamza, ref object MatchControl)
        {
            string findText = (string)FindText;
            System.StringComparison comparison = MatchCase is bool && (bool)MatchCase ? System.StringComparison.Ordinal : System.StringComparison.OrdinalIgnoreCase;
            string replaceWith = ReplaceWith is string ? (string)ReplaceWith : "";
            WdReplace replace = Replace is WdReplace ? (WdReplace)Replace : WdReplace.wdReplaceNone;

            List<Paragraph> paragraphs = range.paragraph != null ? new List<Paragraph> { range.paragraph } : range.document.Body.Descendants<Paragraph>().ToList();
            bool found = false;
            foreach (Paragraph paragraph in paragraphs)
            {
                string text = Range.paragraphText(paragraph);
                int index = text.IndexOf(findText, comparison);
                if (index < 0)
                {
                    continue;
                }
                found = true;
                if (replace == WdReplace.wdReplaceNone)
                {
                    range.paragraph = paragraph;
                    range.start = index;
                    range.length = findText.Length;
                    return true;
                }
                while (index >= 0)
                {
                    text = text.Substring(0, index) + replaceWith + text.Substring(index + findText.Length);
                    index = replace == WdReplace.wdReplaceAll ? text.IndexOf(findText, index + replaceWith.Length, comparison) : -1;
                }
                Range.setParagraphText(paragraph, text);
                if (replace == WdReplace.wdReplaceOne)
                {
                    return true;
                }
            }
            return found;
        }
    }

    public class Tables
    {
        private readonly Document document;

        internal Tables(Document document)
        {
            this.document = document;
        }

        /// <summary>
        /// Adds an empty table with single borders after the paragraph of the range (at the end of the
        /// document for a collapsed whole-document range).
        /// </summary>
        public Table Add(Range Range, int NumRows, int NumColumns, ref object DefaultTableBehavior, ref object AutoFitBehavior)
        {
            Body body = document.Body;
            DocumentFormat.OpenXml.Wordprocessing.Table table = new DocumentFormat.OpenXml.Wordprocessing.Table();
            BorderValues single = BorderValues.Single;
            table.AppendChild(new TableProperties(
                new TableBorders(new TopBorder { Val = single, Size = 4 }, new LeftBorder { Val = single, Size = 4 },
                    new BottomBorder { Val = single, Size = 4 }, new RightBorder { Val = single, Size = 4 },
                    new InsideHorizontalBorder { Val = single, Size = 4 }, new InsideVerticalBorder { Val = single, Size = 4 })));
            for (int i = 0; i < NumRows; i++)
            {
                TableRow row = new TableRow();
                for (int j = 0; j < NumColumns; j++)
                {
                    row.AppendChild(new TableCell(new Paragraph()));
                }
                table.AppendChild(row);
            }

            if (Range.paragraph != null)
            {
                Range.paragraph.InsertAfterSelf(table);
            }
            else if (body.LastChild is SectionProperties)
            {
                body.InsertBefore(table, body.LastChild);
            }
            else
            {
                body.AppendChild(table);
            }
            // A table is always followed by a paragraph in a Word document.
            if (!(table.NextSibling() is Paragraph))
            {
                table.InsertAfterSelf(new Paragraph());
            }
            return new Table(document, table);
        }
    }

    public class Table
    {
        private readonly Document document;
        private readonly DocumentFormat.OpenXml.Wordprocessing.Table table;

        internal Table(Document document, DocumentFormat.OpenXml.Wordprocessing.Table table)
        {
            this.document = document;
            this.table = table;
        }

        /// <summary>The cell at a row and column, both counted from 1.</summary>
        public Cell Cell(int Row, int Column)
        {
            TableCell cell = table.Elements<TableRow>().ElementAt(Row - 1).Elements<TableCell>().ElementAt(Column - 1);
            return new Cell(new Range(document, cell.Elements<Paragraph>().First(), 0, Range.paragraphText(cell.Elements<Paragraph>().First()).Length));
        }
    }

    public class Cell
    {
        private readonly Range range;

        internal Cell(Range range)
        {
            this.range = range;
        }

        public Range Range
        {
            get { return range; }
        }
    }

    public class InlineShapes
    {
        /// <summary>Puts a picture into the document; here pictures are plain, so nothing is added.</summary>
        public InlineShape AddPicture(string FileName, ref object LinkToFile, ref object SaveWithDocument, ref object Range)
        {
            return new InlineShape();
        }
    }

    public class InlineShape
    {
    }

    public class Fields
    {
        /// <summary>Updates the document's fields and links; that needs Word's own engine, so it fails.</summary>
        public int Update()
        {
            throw new COMException("Updating fields and links needs the Word program.");
        }
    }

    public enum WdReplace
    {
        wdReplaceNone = 0,
        wdReplaceOne = 1,
        wdReplaceAll = 2
    }

    public enum WdFindWrap
    {
        wdFindStop = 0,
        wdFindContinue = 1,
        wdFindAsk = 2
    }

    public enum WdCollapseDirection
    {
        wdCollapseEnd = 0,
        wdCollapseStart = 1
    }

    public enum WdSaveOptions
    {
        wdPromptToSaveChanges = -2,
        wdSaveChanges = -1,
        wdDoNotSaveChanges = 0
    }

    public enum WdExportFormat
    {
        wdExportFormatPDF = 17,
        wdExportFormatXPS = 18
    }
}
