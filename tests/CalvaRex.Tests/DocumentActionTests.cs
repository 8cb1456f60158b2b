/*
 * Each test builds its inputs with the helpers below, calls one MethodLibary action with a Method
 * of positional string parameters, checks the returned MethodResult, then reads the outputs back
 * with PdfSharp, EPPlus or the Open XML SDK. xUnit makes a new instance for every test, so each
 * test gets its own folder and MethodLibary, and Dispose removes the folder afterwards. Success
 * means Status "Active". Each failure the tests provoke must come back as Status "Error" with
 * ErrorCode "1" and a message naming the bad input, and some tests also check that a failed call
 * left its files as they were.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Odbc;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using OfficeOpenXml;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using tasker;
using Xunit;

namespace CalvaRex.Tests
{
    /// <summary>
    /// The document actions (PDF, PGP, Excel, Word, ODBC) run through MethodLibary as
    /// Scheduler.runMethod calls them, on files each test makes in its own temporary folder.
    /// Excel and Word are the stand-ins in stubs/; the ODBC source is an SQLite file reached
    /// through unixODBC's SQLite3 driver, which tests/odbc.sh registers.
    /// </summary>
    public class DocumentActionTests : IDisposable
    {
        // A 4 x 3 pixel red PNG image.
        private const string PngImage = "iVBORw0KGgoAAAANSUhEUgAAAAQAAAADCAIAAAA7ljmRAAAAEElEQVR4nGM4IScHRww4OQD1xwwxB+utmQAAAABJRU5ErkJggg==";

        /// <summary>
        /// Unique per test instance: the "N" format gives 32 hex digits without hyphens, so runs
        /// side by side do not share a folder.
        /// </summary>
        private readonly string folder;
        private readonly MethodLibary methods = new MethodLibary();
        private readonly UtilLibrary utils = new UtilLibrary();

        public DocumentActionTests()
        {
            folder = Path.Combine(Path.GetTempPath(), "calvarex-docs-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            // The delete is recursive, so output files and subfolders such as parts go too; xUnit
            // calls this after every test, whether it passed or failed.
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Name and Type both get the action's title, and Status starts as "Active". Parameters
        /// keep the order given, and the calls below list them by position, filling places they
        /// leave unset with empty strings.
        /// </summary>
        private static Method method(string type, params string[] parameters)
        {
            return new Method { Name = type, Type = type, Status = "Active", Parameters = new ObservableCollection<string>(parameters) };
        }

        private string file(string name)
        {
            return Path.Combine(folder, name);
        }

        /// <summary>
        /// Writes a PDF whose pages tell themselves apart by their width: the first is firstWidth
        /// times 100 points wide, each next one 100 points wider.
        /// </summary>
        private string makePdf(string name, int pages, int firstWidth)
        {
            PdfDocument document = new PdfDocument();
            for (int i = 0; i < pages; i++)
            {
                PdfPage page = document.AddPage();
                // For example, firstWidth 1 with four pages gives 100, 200, 300 and 400 points,
                // which pageWidths reads back as 1, 2, 3 and 4.
                page.Width = PdfSharp.Drawing.XUnit.FromPoint((firstWidth + i) * 100);
            }
            document.Save(file(name));
            return file(name);
        }

        private static int[] pageWidths(string path)
        {
            // Import mode is enough to read page sizes, and the using block releases the file
            // before the action under test touches it again.
            using (PdfDocument document = PdfReader.Open(path, PdfDocumentOpenMode.Import))
            {
                // Dividing by 100 and rounding turns a 300-point page back into 3, so the array
                // lists the pages in order by the numbers makePdf gave them.
                return document.Pages.Cast<PdfPage>().Select(x => (int)Math.Round(x.Width.Point / 100)).ToArray();
            }
        }

        private static void assertActive(tasker.MethodResult result)
        {
            // ErrorMessage becomes the assertion message, so a failing test shows why the action
            // failed.
            Assert.True(result.Status == "Active", result.ErrorMessage);
        }

        private static void assertError(tasker.MethodResult result, string messagePart)
        {
            // A failure must carry all three parts: Status "Error", ErrorCode "1" and the given
            // fragment somewhere in the message, matched case-insensitively.
            Assert.Equal("Error", result.Status);
            Assert.Equal("1", result.ErrorCode);
            Assert.Contains(messagePart, result.ErrorMessage, StringComparison.OrdinalIgnoreCase);
        }

        [Fact]
        public void MergePdfFiles()
        {
            makePdf("a.pdf", 2, 1);
            makePdf("b.pdf", 1, 5);

            // a.pdf holds pages 1 and 2, and b.pdf holds one page 5. The merged widths 1, 2, 5
            // show that the files are joined in parameter order and that each file keeps its page
            // order.
            assertActive(methods.pdfMerge(method("Merge PDF files", file("a.pdf"), file("b.pdf"), file("merged.pdf"), "true", "")));

            Assert.Equal(new[] { 1, 2, 5 }, pageWidths(file("merged.pdf")));
        }

        [Fact]
        public void SplitPdfFile()
        {
            makePdf("report.pdf", 4, 1);
            // The parts folder does not exist yet, so the test expects the action to create it.
            string target = file("parts");

            // The range list "1-3, 4" has a space after the comma. Each range becomes its own
            // file, named after the source and the range text: report_1-3.pdf and report_4.pdf.
            assertActive(methods.pdfSplit(method("Split PDF file", file("report.pdf"), target, "1-3, 4", "", "true")));

            Assert.Equal(new[] { 1, 2, 3 }, pageWidths(Path.Combine(target, "report_1-3.pdf")));
            Assert.Equal(new[] { 4 }, pageWidths(Path.Combine(target, "report_4.pdf")));
        }

        [Fact]
        public void DeletePagesFromPdf()
        {
            makePdf("report.pdf", 4, 1);

            // With the second parameter empty, the test expects report.pdf itself to be rewritten:
            // removing page 2 of pages 1 to 4 leaves widths 1, 3, 4.
            assertActive(methods.pdfDelete(method("Delete pages from PDF", file("report.pdf"), "", "2", "", "")));

            Assert.Equal(new[] { 1, 3, 4 }, pageWidths(file("report.pdf")));
        }

        [Fact]
        public void ConvertImagesToPdf()
        {
            File.WriteAllBytes(file("scan1.png"), Convert.FromBase64String(PngImage));
            File.WriteAllBytes(file("scan2.png"), Convert.FromBase64String(PngImage));

            // The wildcard scan*.png has to match both images, one page each. An A4 page is 595.28
            // points wide, which rounds to the 595 checked below.
            assertActive(methods.pdfConvertImage(method("Convert images to PDF", file("scan*.png"), file("scans.pdf"), "true", "100", "A4", "", "", "", "")));

            using (PdfDocument document = PdfReader.Open(file("scans.pdf"), PdfDocumentOpenMode.Import))
            {
                Assert.Equal(2, document.PageCount);
                Assert.Equal(595, (int)Math.Round(document.Pages[0].Width.Point));
            }
        }

        [Fact]
        public void PdfErrorPaths()
        {
            // The file has two pages, so range 2-3 runs past its end and 1-2 would remove every
            // page.
            makePdf("report.pdf", 2, 1);

            assertError(methods.pdfMerge(method("Merge PDF files", file("missing.pdf"), "", file("merged.pdf"), "true", "")), "missing.pdf");
            assertError(methods.pdfSplit(method("Split PDF file", file("report.pdf"), file("parts"), "2-3", "", "true")), "2-3");
            assertError(methods.pdfDelete(method("Delete pages from PDF", file("report.pdf"), "", "x", "", "")), "page range");
            assertError(methods.pdfDelete(method("Delete pages from PDF", file("report.pdf"), "", "1-2", "", "")), "all");
            // Widths 1, 2 confirm that neither refused delete changed the file.
            Assert.Equal(new[] { 1, 2 }, pageWidths(file("report.pdf")));
        }

        [Fact]
        public void PgpKeyEncryptDecrypt()
        {
            File.WriteAllText(file("plain.txt"), "CalvaRex secret data");
            // Key generation and decryption both receive the passphrase as UtilLibrary.Protect
            // returns it, never as plain text.
            string passphrase = utils.Protect("right passphrase");

            assertActive(methods.generatePGPKey(method("Generate a PGP key", file("public.asc"), file("private.asc"), "false", "Test <test@example.com>", passphrase, "1024", "")));
            assertActive(methods.encryptFilePGP(method("Encrypt a file with PGP", file("plain.txt"), file("plain.txt.pgp"), file("public.asc"), "true", "Twofish", "false", "")));
            assertActive(methods.decryptFilePGP(method("Decrypt a file with PGP", file("plain.txt.pgp"), file("decrypted.txt"), file("private.asc"), passphrase, "", "", "")));

            // An ASCII-armored OpenPGP public key starts with this header line.
            Assert.StartsWith("-----BEGIN PGP PUBLIC KEY BLOCK-----", File.ReadAllText(file("public.asc")));
            Assert.DoesNotContain("CalvaRex", File.ReadAllText(file("plain.txt.pgp")));
            Assert.Equal("CalvaRex secret data", File.ReadAllText(file("decrypted.txt")));
        }

        [Fact]
        public void PgpErrorPaths()
        {
            File.WriteAllText(file("plain.txt"), "CalvaRex secret data");
            string passphrase = utils.Protect("right passphrase");
            // The keys and the encrypted plain.txt.asc are made first, so the failing calls below
            // have real inputs to work on.
            assertActive(methods.generatePGPKey(method("Generate a PGP key", file("public.asc"), file("private.asc"), "false", "Test", passphrase, "1024", "")));
            assertActive(methods.encryptFilePGP(method("Encrypt a file with PGP", file("plain.txt"), file("plain.txt.asc"), file("public.asc"), "true", "", "true", "")));

            // Existing keys are kept unless overwriting is allowed.
            assertError(methods.generatePGPKey(method("Generate a PGP key", file("public.asc"), file("private.asc"), "false", "Test", passphrase, "1024", "")), "exists");
            assertError(methods.encryptFilePGP(method("Encrypt a file with PGP", file("missing.txt"), file("missing.pgp"), file("public.asc"), "true", "", "", "")), "missing.txt");
            // Decrypting with a different protected passphrase must fail on the passphrase, and it
            // must leave no decrypted.txt behind.
            assertError(methods.decryptFilePGP(method("Decrypt a file with PGP", file("plain.txt.asc"), file("decrypted.txt"), file("private.asc"), utils.Protect("wrong passphrase"), "", "", "")), "passphrase");
            Assert.False(File.Exists(file("decrypted.txt")));
        }

        /// <summary>Writes a workbook with one sheet "Data" holding the rows given.</summary>
        private string makeWorkbook(string name, params object[][] rows)
        {
            // EPPlus starts an empty workbook when the file does not exist yet. Cells are 1-based,
            // so rows[0][0] lands in A1 and rows[1][1] in B2.
            using (ExcelPackage package = new ExcelPackage(new FileInfo(file(name))))
            {
                ExcelWorksheet sheet = package.Workbook.Worksheets.Add("Data");
                for (int i = 0; i < rows.Length; i++)
                {
                    for (int j = 0; j < rows[i].Length; j++)
                    {
                        sheet.Cells[i + 1, j + 1].Value = rows[i][j];
                    }
                }
                package.Save();
            }
            return file(name);
        }

        private object cell(string workbook, string sheet, string address)
        {
            using (ExcelPackage package = new ExcelPackage(new FileInfo(workbook)))
            {
                // Worksheets are looked up by name. An empty cell gives null, which the clear test
                // relies on.
                return package.Workbook.Worksheets[sheet].Cells[address].Value;
            }
        }

        [Fact]
        public void CopyPasteExcelData()
        {
            makeWorkbook("source.xlsx", new object[] { "Item", "Count" }, new object[] { "Apples", 3 });

            // Copying A1:B2 to C3 on sheet Copy moves every cell two columns right and two rows
            // down: Item goes to C3, Count to D3, Apples to C4 and 3 to D4.
            assertActive(methods.excelToExcelTransfer(method("Copy-paste Excel data", file("source.xlsx"), "Data", "A1:B2", file("target.xlsx"), "Copy", "C3", "Copy", "Values", "false")));

            Assert.Equal("Apples", cell(file("target.xlsx"), "Copy", "C4"));
            // EPPlus reads numbers back as double, hence the conversion.
            Assert.Equal(3.0, Convert.ToDouble(cell(file("target.xlsx"), "Copy", "D4")));
        }

        [Fact]
        public async Task TransferExcelDataToTextFile()
        {
            makeWorkbook("source.xlsx", new object[] { "Item", "Count" }, new object[] { "Apples", 3 });

            // The header row is written as well, with its cells joined by the ";" separator given.
            assertActive(methods.excelToTextTransfer(method("Transfer Excel data to text file", file("source.xlsx"), "Data", "A1:B2", file("data.csv"), ";", "true")));

            Assert.Equal(new[] { "Item;Count", "Apples;3" }, File.ReadAllLines(file("data.csv")));

            // Without a range the used cells are written, not the whole grid.
            Task<tasker.MethodResult> run = Task.Run(() => methods.excelToTextTransfer(method("Transfer Excel data to text file", file("source.xlsx"), "Data", "", file("all.csv"), ";", "true")));
            // Task.WhenAny returns whichever task finishes first. If the 60-second delay wins,
            // Assert.Same fails at once rather than waiting on a read of the whole grid of
            // 1,048,576 rows by 16,384 columns.
            Assert.Same(run, await Task.WhenAny(run, Task.Delay(TimeSpan.FromSeconds(60))));
            assertActive(await run);
            Assert.Equal(new[] { "Item;Count", "Apples;3" }, File.ReadAllLines(file("all.csv")));
        }

        [Fact]
        public void TransferTextFileDataToExcel()
        {
            File.WriteAllLines(file("data.csv"), new[] { "Item;Count", "Pears;7" });

            // The import starts at B2, so the header row fills B2:C2 and the data row fills B3:C3.
            assertActive(methods.textToExcelTransfer(method("Transfer text file data to Excel", file("data.csv"), ";", file("target.xlsx"), "Import", "B2", "true")));

            Assert.Equal("Item", cell(file("target.xlsx"), "Import", "B2"));
            // Convert.ToString accepts 7 stored either as text or as the number 7.0; both give
            // "7".
            Assert.Equal("7", Convert.ToString(cell(file("target.xlsx"), "Import", "C3")));
        }

        [Fact]
        public void ClearAndSetExcelRange()
        {
            // The rows 1, 2 and 3, 4 fill A1:B2.
            makeWorkbook("book.xlsx", new object[] { 1, 2 }, new object[] { 3, 4 });

            assertActive(methods.clearExcel(method("Clear Excel data", file("book.xlsx"), "Data", "A2:B2", "Values", "", "")));
            assertActive(methods.setExcelRange(method("Set Excel range value / formula", file("book.xlsx"), "Data", "C1:C2", "=A1*10", "", "")));

            Assert.Null(cell(file("book.xlsx"), "Data", "A2"));
            Assert.Equal(10.0, Convert.ToDouble(cell(file("book.xlsx"), "Data", "C1")));
            Assert.Equal(0.0, Convert.ToDouble(cell(file("book.xlsx"), "Data", "C2")));
        }

        /// <summary>An SQLite file with a table of two fruits, and the ODBC connection to it.</summary>
        private List<CalvaRex.ODBCConnection> makeDatabase()
        {
            // The database file does not exist beforehand, so opening the connection creates it.
            // The fruit table is then given two rows.
            string connectionString = "Driver=SQLite3;Database=" + file("fruit.db");
            using (OdbcConnection connection = new OdbcConnection(connectionString))
            {
                connection.Open();
                foreach (string sql in new[] { "CREATE TABLE fruit (name TEXT, amount INTEGER)", "INSERT INTO fruit VALUES ('Apples', 3)", "INSERT INTO fruit VALUES ('Pears', 7)" })
                {
                    using (OdbcCommand command = new OdbcCommand(sql, connection))
                    {
                        command.ExecuteNonQuery();
                    }
                }
            }
            // The using block has already closed the test's connection, so the action opens its
            // own from this list. The tests name it by "Fruit" in their first parameter.
            return new List<CalvaRex.ODBCConnection> { new CalvaRex.ODBCConnection { Name = "Fruit", ConnectionString = connectionString, Encryption = "False" } };
        }

        [Fact]
        public void TransferOdbcDataToTextFile()
        {
            List<CalvaRex.ODBCConnection> accounts = makeDatabase();

            // ORDER BY name fixes the row order, Apples before Pears, and the first line holds the
            // column names from the query.
            assertActive(methods.runODBCQuery(method("Transfer ODBC database data to text file", "Fruit", "SELECT name, amount FROM fruit ORDER BY name", "", file("fruit.csv"), ",", "", "", "true", "true"), accounts));

            Assert.Equal(new[] { "name,amount", "Apples,3", "Pears,7" }, File.ReadAllLines(file("fruit.csv")));
        }

        [Fact]
        public void TransferOdbcDataToExcelFile()
        {
            List<CalvaRex.ODBCConnection> accounts = makeDatabase();

            assertActive(methods.runODBCQuery(method("Transfer ODBC database data to Excel file", "Fruit", "SELECT name, amount FROM fruit ORDER BY name", "", file("fruit.xlsx"), "", "Fruit", "B2", "true", "true"), accounts));

            // With column names and a paste start of B2, the test expects amount at C1, and Pears,
            // the second row by name, at B3 with 7 beside it in C3.
            Assert.Equal("amount", cell(file("fruit.xlsx"), "Fruit", "C1"));
            Assert.Equal("Pears", cell(file("fruit.xlsx"), "Fruit", "B3"));
            Assert.Equal(7.0, Convert.ToDouble(cell(file("fruit.xlsx"), "Fruit", "C3")));

            // More rows than the sheet has columns right of the paste start.
            assertActive(methods.runODBCQuery(method("Transfer ODBC database data to Excel file", "Fruit", "WITH RECURSIVE n(x) AS (SELECT 1 UNION ALL SELECT x + 1 FROM n LIMIT 17000) SELECT x, x * 2 FROM n", "", file("many.xlsx"), "", "Many", "B2", "false", "true"), accounts));
            // x runs from 1 to 17,000. With the first row pasted at row 2, x = 17,000 lands on row
            // 17,001, where column C holds 2 × 17,000 = 34,000. A sheet has only 16,384 columns,
            // fewer than these rows.
            Assert.Equal(34000.0, Convert.ToDouble(cell(file("many.xlsx"), "Many", "C17001")));
        }

        [Fact]
        public void RunOdbcStatement()
        {
            List<CalvaRex.ODBCConnection> accounts = makeDatabase();
            // FKSupport=1 turns on foreign-key checks in the SQLite ODBC driver. SQLite leaves
            // them off by default, and the bad insert below would then succeed.
            accounts[0].ConnectionString += ";FKSupport=1";
            // The table references itself, and DEFERRABLE INITIALLY DEFERRED makes SQLite check
            // the key only at commit.
            assertActive(methods.runODBCQuery(method("Run ODBC database SQL / stored procedure", "Fruit", "CREATE TABLE crate (id INTEGER PRIMARY KEY, inside INTEGER REFERENCES crate(id) DEFERRABLE INITIALLY DEFERRED)", ""), accounts));

            // A NULL reference passes. The next insert points at id 9, which no crate row has.
            assertActive(methods.runODBCQuery(method("Run ODBC database SQL / stored procedure", "Fruit", "INSERT INTO crate VALUES (1, NULL)", ""), accounts));
            // The insert runs, but its commit fails on the deferred foreign key.
            assertError(methods.runODBCQuery(method("Run ODBC database SQL / stored procedure", "Fruit", "INSERT INTO crate VALUES (2, 9)", ""), accounts), "constraint");
        }

        [Fact]
        public void ReplaceWordText()
        {
            // Each placeholder sits whole inside one Text run, in two separate paragraphs.
            using (WordprocessingDocument document = WordprocessingDocument.Create(file("letter.docx"), DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
            {
                document.AddMainDocumentPart().Document = new Document(new Body(
                    new Paragraph(new Run(new Text("Dear {name},"))),
                    new Paragraph(new Run(new Text("Thank you, {name}.")))));
            }

            // Both paragraphs must change, so every occurrence of {name} is replaced, not only the
            // first.
            assertActive(methods.wordReplace(method("Replace Word text", file("letter.docx"), "{name}", "Ada", "", "", "")));

            using (WordprocessingDocument document = WordprocessingDocument.Open(file("letter.docx"), false))
            {
                Assert.Equal(new[] { "Dear Ada,", "Thank you, Ada." }, document.MainDocumentPart.Document.Body.Elements<Paragraph>().Select(x => x.InnerText).ToArray());
            }
        }

        [Fact]
        public void ExcelAndWordToPdfAndExcelRangeToWord()
        {
            makeWorkbook("book.xlsx", new object[] { "Item", "Count" }, new object[] { "Apples", 3 });
            using (WordprocessingDocument document = WordprocessingDocument.Create(file("report.docx"), DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
            {
                document.AddMainDocumentPart().Document = new Document(new Body(
                    new Paragraph(new Run(new Text("Stock:"))),
                    new Paragraph(new Run(new Text("[table]")))));
            }

            // The range is empty here, so the whole sheet goes to PDF; the assertions at the end
            // require exactly one page.
            assertActive(methods.excelToPdfTransfer(method("Print Excel data to PDF", file("book.xlsx"), "Data", "", file("book.pdf"), "true", "")));
            // This runs before the Word-to-PDF step, so report.pdf is made from the document that
            // already holds the table.
            assertActive(methods.excelToWordTransfer(method("Transfer Excel range to Word", file("book.xlsx"), "Data", "A1:B2", file("report.docx"), "[table]", "")));
            assertActive(methods.wordToPDFTransfer(method("Convert Word to PDF", file("report.docx"), file("report.pdf"), "true", "", "", "")));

            using (WordprocessingDocument document = WordprocessingDocument.Open(file("report.docx"), false))
            {
                Body body = document.MainDocumentPart.Document.Body;
                // A row's InnerText joins its cell texts with no separator, which gives
                // "ItemCount" and "Apples3".
                Assert.Equal(new[] { "ItemCount", "Apples3" }, body.Descendants<TableRow>().Select(x => x.InnerText).ToArray());
                Assert.DoesNotContain("[table]", body.InnerText);
            }
            Assert.Single(pageWidths(file("book.pdf")));
            Assert.Single(pageWidths(file("report.pdf")));
        }

        [Fact]
        public void OfficeErrorPaths()
        {
            // The workbook has only the sheet Data, so the sheet NoSuchSheet below cannot be
            // found.
            makeWorkbook("book.xlsx", new object[] { 1 });
            List<CalvaRex.ODBCConnection> accounts = makeDatabase();

            assertError(methods.wordReplace(method("Replace Word text", file("missing.docx"), "a", "b", "", "", "")), "missing.docx");
            assertError(methods.excelToTextTransfer(method("Transfer Excel data to text file", file("book.xlsx"), "NoSuchSheet", "A1", file("out.csv"), ";", "true")), "Invalid index");
            // The database exists but has no such table, so the ODBC error from the query has to
            // reach the message.
            assertError(methods.runODBCQuery(method("Transfer ODBC database data to text file", "Fruit", "SELECT * FROM no_such_table", "", file("out.csv"), ",", "", "", "true", "true"), accounts), "no_such_table");
        }
    }
}
