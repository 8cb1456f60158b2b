/*
 * Unit tests for UtilLibrary, each running in a fresh temp folder that an AppSettings points at
 * through configsPath. Config files are written and read back, passwords go through Protect and
 * Unprotect, and parseFormula evaluates text and formulas against the clock and the dynamic
 * variables. Tasks and methods are cloned and merged, and lookups and file helpers run against
 * real files. parseFormula reads dynamic variables and ODBC accounts from static lists on
 * UtilLibrary. Tests assign those lists and Dispose resets them, so no test's variables reach
 * another.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Odbc;
using System.IO;
using ClosedXML.Excel;
using tasker;
using Xunit;

namespace CalvaRex.Tests
{
    /// <summary>
    /// UtilLibrary's configs, passwords, formulas, tasks, lookups and dynamic variables, on files
    /// each test makes in its own temp folder. The Windows-only members (registry, theme, service)
    /// are not run here.
    /// </summary>
    public class UtilLibraryTests : IDisposable
    {
        private readonly string root;
        private readonly UtilLibrary utils = new UtilLibrary();

        public UtilLibraryTests()
        {
            root = Path.Combine(Path.GetTempPath(), "calvarex-util-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
        }

        public void Dispose()
        {
            // These lists are static and shared by every test in the process, so they are reset
            // before the next test runs.
            UtilLibrary.userDynamicVariables = new List<DynamicVariable>();
            UtilLibrary.userODBCAccounts = new List<ODBCConnection>();
            if (Directory.Exists(root))
            {
                Directory.Delete(root, true);
            }
        }

        private AppSettings settings()
        {
            // The trailing separator is needed because file names are appended straight onto
            // configsPath, as with serviceComms.txt below.
            return new AppSettings { configsPath = root + Path.DirectorySeparatorChar };
        }

        /// <summary>
        /// OrderID equals ID, and the single trigger is "No trigger". Each action type becomes a
        /// Method with that Type and Name and two path parameters, so tests can check that copies
        /// do not share them.
        /// </summary>
        private static TaskConfig task(int id, string name, params string[] actionTypes)
        {
            TaskConfig newTask = new TaskConfig
            {
                ID = id, OrderID = id, Name = name, Status = "Active", StatusMessage = "-", LastRun = "-", NextRun = "-",
                ExecutionType = "True", TriggerConditions = "False", DeactivateOnError = "True", ActivationDateTime = "", ExpiryDateTime = "",
                Triggers = new List<Trigger> { new Trigger { Type = "No trigger", Parameters = new ObservableCollection<string> { "" } } },
                Methods = new List<Method>()
            };
            foreach (string type in actionTypes)
            {
                newTask.Methods.Add(new Method { Name = type, Type = type, Status = "Pending", Parameters = new ObservableCollection<string> { "C:\\in.txt", "C:\\out.txt" } });
            }
            return newTask;
        }

        /// <summary>
        /// The parameters are padded to 12 so that any index the library reads exists even when a
        /// test gives fewer values.
        /// </summary>
        private static DynamicVariable variable(string name, string type, string source, params string[] parameters)
        {
            DynamicVariable newVariable = new DynamicVariable { Name = name, Type = type, Source = source, Parameters = new ObservableCollection<string>(parameters) };
            while (newVariable.Parameters.Count < 12)
            {
                newVariable.Parameters.Add("");
            }
            return newVariable;
        }

        /// <summary>
        /// Steps back over Saturday and Sunday, matching WORKDAY(TODAY(),-1) with no holidays. Run
        /// on a Monday, it returns the Friday before.
        /// </summary>
        private static string previousWorkday()
        {
            DateTime day = DateTime.Today.AddDays(-1);
            while (day.DayOfWeek == DayOfWeek.Saturday || day.DayOfWeek == DayOfWeek.Sunday)
            {
                day = day.AddDays(-1);
            }
            return day.ToString("yyyy-MM-dd");
        }

        [Fact]
        public void TaskListAndSettingsSavedAndReadBack()
        {
            List<TaskConfig> tasks = new List<TaskConfig> { task(1, "Copy report", "Copy / move / delete file", "Zip file / folder"), task(2, "Mail") };
            // false selects the user's task file. The call with true further down reads the
            // service copy, which stays empty.
            utils.writeConfigs(tasks, settings(), false);
            utils.writeEmailConfigs(new List<EmailAccount> { new EmailAccount { Username = "me@example.org", Password = "x", ServerParameters = new ObservableCollection<string> { "smtp.example.org", "25", "" } } }, settings());

            List<TaskConfig> read = utils.readConfigs(settings(), false);
            Assert.Equal(2, read.Count);
            Assert.Equal("Copy report", read[0].Name);
            Assert.Equal("No trigger", read[0].Triggers[0].Type);
            // Methods keep their order through the write and read.
            Assert.Equal(new[] { "Copy / move / delete file", "Zip file / folder" }, read[0].Methods.ConvertAll(m => m.Type));
            Assert.Equal("C:\\out.txt", read[0].Methods[1].Parameters[1]);
            Assert.Equal("25", utils.readEmailConfigs(settings())[0].ServerParameters[1]);
            // The service copy is its own file.
            Assert.Empty(utils.readConfigs(settings(), true));

            // "(same as exe path)" is written, but the next checks show the read resolves it to
            // root plus a separator.
            utils.writeAppConfigs(root, new AppSettings { configsPath = "(same as exe path)", darkTheme = true, windowWidth = 1200 });
            AppSettings appSettings = utils.readAppSettings(root);
            Assert.True(appSettings.darkTheme);
            Assert.Equal(1200, appSettings.windowWidth);
            Assert.Equal(root + Path.DirectorySeparatorChar, appSettings.configsPath);

            // The Scheduler watches serviceComms.txt in the configs folder.
            utils.notifyService(appSettings);
            Assert.True(File.Exists(appSettings.configsPath + "serviceComms.txt"));
            utils.writeToLogFile(appSettings, "Scheduler started");
            // The log line ends with a newline, and log.txt sits in the configs folder.
            Assert.Equal("Scheduler started" + Environment.NewLine, File.ReadAllText(Path.Combine(root, "log.txt")));
        }

        [Fact]
        public void MissingConfigFilesReadAsFirstStart()
        {
            // Each missing config file reads as an empty list, and the settings read falls back to
            // defaults with configsPath set to root.
            Assert.Empty(utils.readConfigs(settings(), false));
            Assert.Empty(utils.readEmailConfigs(settings()));
            Assert.Empty(utils.readODBCConfigs(settings()));
            Assert.Empty(utils.readFTPConfigs(settings()));
            Assert.Empty(utils.readDynamicVariableConfigs(settings()));
            AppSettings appSettings = utils.readAppSettings(root);
            Assert.False(appSettings.runAsService);
            Assert.Equal(root + Path.DirectorySeparatorChar, appSettings.configsPath);
        }

        [Fact]
        public void PasswordProtectedAndReadBack()
        {
            // The stored form differs from the input and does not contain it, yet round-trips
            // exactly, including the non-ASCII character.
            string stored = utils.Protect("s3cret pässword");
            Assert.NotEqual("s3cret pässword", stored);
            Assert.DoesNotContain("s3cret", stored);
            Assert.Equal("s3cret pässword", utils.Unprotect(stored));
            // No password stays empty: AddEmailAccount refuses "" and legacy FTP connections hold null.
            Assert.Equal("", utils.Protect(""));
            Assert.Equal("", utils.Unprotect(null));
        }

        [Fact]
        public void FormulaWithTextNowWorkdayEvaluatedAgainstClock()
        {
            // The formula is evaluated against today's date, and previousWorkday gives the
            // expected weekday.
            Assert.Equal("Daily Sales Report " + previousWorkday(), utils.parseFormula("=\"Daily Sales Report \" & TEXT(WORKDAY(TODAY(),-1),\"YYYY-MM-DD\")"));

            // Taking the expected text just before and just after the call lets the test pass even
            // if the minute changes between them.
            string before = "C:\\MyFile_" + DateTime.Now.ToString("yyyyMMdd-HHmm") + ".txt";
            string parsed = utils.parseFormula("=\"C:\\MyFile_\" & TEXT(NOW(),\"YYYYMMDD-HHMM\") & \".txt\"");
            string after = "C:\\MyFile_" + DateTime.Now.ToString("yyyyMMdd-HHmm") + ".txt";
            Assert.Contains(parsed, new[] { before, after });

            // Nested TEXT and text constants that hold commas and brackets.
            Assert.Equal("(a, b) " + DateTime.Today.Year, utils.parseFormula("=\"(a, b) \" & TEXT(TEXT(TODAY(),\"YYYY\"),\"0\")"));
            // Text without a leading "=" is returned unchanged, even when it contains "=".
            Assert.Equal("C:\\plain=file.txt", utils.parseFormula("C:\\plain=file.txt"));
            // Unbalanced brackets make parseFormula throw rather than return text.
            Assert.ThrowsAny<Exception>(() => utils.parseFormula("=\"x\" & (1"));
        }

        [Fact]
        public void TaskClonedAndMerged()
        {
            // The IDs are 1 and 4. The clone gets 5, which is the highest ID plus one and not the
            // count plus one, which would be 3.
            List<TaskConfig> userTasks = new List<TaskConfig> { task(1, "First", "Create folder"), task(4, "Second", "Rename file", "Open folder") };

            TaskConfig clone = utils.cloneTask(userTasks[0], false, userTasks);
            Assert.Equal(5, clone.ID);
            Assert.Equal(5, clone.OrderID);
            Assert.Equal("First (copy)", clone.Name);
            // Changing the clone's parameter leaves the original unchanged, so the methods and
            // their parameters are deep copies.
            clone.Methods[0].Parameters[0] = "D:\\other";
            Assert.Equal("C:\\in.txt", userTasks[0].Methods[0].Parameters[0]);
            // With true, the clone keeps the source's ID.
            Assert.Equal(1, utils.cloneTask(userTasks[0], true, userTasks).ID);

            // cloneMethod also copies the parameters, so changing the copy leaves the task's
            // method unchanged.
            Method method = utils.cloneMethod(userTasks[1].Methods[0]);
            method.Parameters[1] = "changed";
            Assert.Equal("Rename file", method.Type);
            Assert.Equal("C:\\out.txt", userTasks[1].Methods[0].Parameters[1]);

            // The merged task takes the next free ID and joins the names with " + ". It takes the
            // triggers of both tasks and appends their methods in task order.
            TaskConfig merged = utils.mergeTasks(userTasks, false, userTasks);
            Assert.Equal(5, merged.ID);
            Assert.Equal("First + Second", merged.Name);
            Assert.Equal(2, merged.Triggers.Count);
            Assert.Equal(new[] { "Create folder", "Rename file", "Open folder" }, merged.Methods.ConvertAll(m => m.Type));
            // The first task still holds one method, so merging does not add to the source tasks.
            Assert.Single(userTasks[0].Methods);
        }

        [Fact]
        public void LookupsAndFiles()
        {
            List<FTPConnection> ftpAccounts = new List<FTPConnection> { new FTPConnection { Type = "FTP", Host = "files.example.org:21", Username = "u" } };
            // The lookup matches both type and host, and the host string includes the port.
            Assert.Equal("u", utils.getFTPConnection("FTP", "files.example.org:21", ftpAccounts).Username);
            // When nothing matches, an object with a null Host is returned rather than null, since
            // reading Host here does not throw.
            Assert.Null(utils.getFTPConnection("FTP", "other.example.org", ftpAccounts).Host);
            Assert.Null(utils.getFTPConnection("SFTP", "files.example.org:21", ftpAccounts).Host);

            string workbookPath = Path.Combine(root, "book.xlsx");
            using (XLWorkbook workbook = new XLWorkbook())
            {
                workbook.AddWorksheet("Data").Cell(1, 1).Value = "x";
                workbook.AddWorksheet("Summary");
                workbook.SaveAs(workbookPath);
            }
            // The sheet names come back in workbook order.
            Assert.Equal(new List<string> { "Data", "Summary" }, utils.getExcelSheets(workbookPath));

            string filePath = Path.Combine(root, "open.txt");
            File.WriteAllText(filePath, "data");
            // The stream is opened with FileShare.None, so any other open fails and the file
            // counts as in use until the stream is disposed.
            using (new FileStream(filePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
                Assert.True(utils.isFileinUse(filePath));
            }
            Assert.False(utils.isFileinUse(filePath));
            // A file that does not exist counts as not in use.
            Assert.False(utils.isFileinUse(Path.Combine(root, "missing.txt")));

            Directory.CreateDirectory(Path.Combine(root, "old", "sub"));
            File.WriteAllText(Path.Combine(root, "old", "sub", "r.txt"), "r");
            // The read-only file sits two levels down, and deleteDirectory still removes the whole
            // tree.
            File.SetAttributes(Path.Combine(root, "old", "sub", "r.txt"), FileAttributes.ReadOnly);
            utils.deleteDirectory(Path.Combine(root, "old"));
            Assert.False(Directory.Exists(Path.Combine(root, "old")));
        }

        [Fact]
        public void DynamicVariablesOfEachSourceUsedInParsedParameters()
        {
            string textPath = Path.Combine(root, "contacts.csv");
            File.WriteAllLines(textPath, new[] { "name;mail", "Ann;ann@example.org", "Bob;bob@example.org" });

            string workbookPath = Path.Combine(root, "sales.xlsx");
            using (XLWorkbook workbook = new XLWorkbook())
            {
                IXLWorksheet sheet = workbook.AddWorksheet("Data");
                sheet.Cell("A1").Value = "Region";
                sheet.Cell("A2").Value = "North";
                sheet.Cell("A3").Value = "South";
                sheet.Cell("B2").Value = 21;
                workbook.SaveAs(workbookPath);
            }

            string databasePath = Path.Combine(root, "regions.db");
            // The SQLite3 ODBC driver creates the database file, and the table gets rows in id
            // order.
            string connectionString = "Driver=SQLite3;Database=" + databasePath;
            using (OdbcConnection connection = new OdbcConnection(connectionString))
            {
                connection.Open();
                new OdbcCommand("CREATE TABLE regions (id INTEGER, name TEXT); INSERT INTO regions VALUES (1, 'East'), (2, 'West');", connection).ExecuteNonQuery();
            }
            // The connection string is stored Protect-ed with Encryption "True", and variables
            // refer to the account by the name "Regions".
            UtilLibrary.userODBCAccounts = new List<ODBCConnection> { new ODBCConnection { Name = "Regions", ConnectionString = utils.Protect(connectionString), Encryption = "True" } };

            UtilLibrary.userDynamicVariables = new List<DynamicVariable>
            {
                variable("lastWorkday", "Single value", "Formula", "", "=WORKDAY(TODAY(),-1)"),
                variable("secondMail", "Single value", "Text file", "", textPath, "True", ";", "2", "2"),
                variable("allMails", "List", "Text file", ",", textPath, "True", ";", "2", ""),
                variable("units", "Single value", "Excel file", "", workbookPath, "Data", "B2"),
                variable("regions", "List", "Excel file", " & ", workbookPath, "Data", "A2:A3"),
                variable("firstDbRegion", "Single value", "Database data", "", "Regions", "SELECT name FROM regions ORDER BY id"),
                variable("dbRegions", "List", "Database data", ";", "Regions", "SELECT name FROM regions ORDER BY id")
            };

            Assert.Equal("Sales_" + previousWorkday() + ".xlsx", utils.parseFormula("=\"Sales_\" & TEXT(lastWorkday,\"YYYY-MM-DD\") & \".xlsx\""));
            Assert.Equal("bob@example.org", utils.parseFormula("=secondMail"));
            Assert.Equal("To: ann@example.org,bob@example.org", utils.parseFormula("=\"To: \" & allMails"));
            // B2 holds 21, and the formula doubles it to 42.
            Assert.Equal("42", utils.parseFormula("=units*2"));
            Assert.Equal("North & South", utils.parseFormula("=regions"));
            // A single value takes the first row, East, and a list joins every row with ";",
            // giving "East;West".
            Assert.Equal("C:\\East\\East;West.txt", utils.parseFormula("=\"C:\\\" & firstDbRegion & \"\\\" & dbRegions & \".txt\""));
            // A name inside a text constant is text, not the variable.
            Assert.Equal("units", utils.parseFormula("=\"units\""));
        }

        [Fact]
        public void DynamicVariableWithMissingSourceFailsTheParameter()
        {
            UtilLibrary.userDynamicVariables = new List<DynamicVariable>
            {
                variable("missingFile", "Single value", "Text file", "", Path.Combine(root, "nothere.csv"), "False", ";", "1", "1"),
                variable("missingConnection", "Single value", "Database data", "", "Nowhere", "SELECT 1")
            };

            // A missing source file throws FileNotFoundException out of parseFormula instead of
            // being turned into text.
            Assert.Throws<FileNotFoundException>(() => utils.parseFormula("=\"x_\" & missingFile"));
            // The error for an unknown ODBC account names that account.
            Exception error = Assert.ThrowsAny<Exception>(() => utils.parseFormula("=missingConnection"));
            Assert.Contains("Nowhere", error.Message);
            // A name that no variable has, or a result Excel cannot compute, is an error, not a value.
            Assert.Contains("#NAME?", Assert.ThrowsAny<Exception>(() => utils.parseFormula("=\"folder_\" & misspeltVariable")).Message);
            // Formulas that do not name a broken variable are not touched by it.
            Assert.Equal("3", utils.parseFormula("=1+2"));
        }
    }
}
