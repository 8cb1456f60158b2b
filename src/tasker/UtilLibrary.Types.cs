using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;

namespace tasker
{
    /// <summary>
    /// The per-type members of UtilLibrary: what each action and trigger type needs filled, its
    /// card header, its description and its icon. Every action type is one row of methodTypes and
    /// every trigger type one row of triggerTypes; a type without a row is taken as complete and
    /// is described by its type name alone.
    /// </summary>
    public partial class UtilLibrary
    {
        /// <summary>
        /// The icon art is missing, so every type gets this one blank geometry (a single point,
        /// valid path data for Geometry.Parse).
        /// </summary>
        private const string blankIcon = "M0,0";

        /// <summary>
        /// One row per action type: type, card header, description, the Parameters indexes that
        /// must hold text, and optionally a further check of the whole action. Header and
        /// description are either format strings over Parameters ("{1} -> {2}" shows Parameters[1]
        /// and Parameters[2]) or functions of the Method.
        /// </summary>
        private static readonly MethodTypeTable methodTypes = new MethodTypeTable
        {
            // Office macros
            { "Run Excel macro", "Run Excel macro", "{1} in {0}", Req(0, 1) },
            { "Run Access macro", "Run Access macro", "{1} in {0}", Req(0, 1) },
            { "Run Word macro", "Run Word macro", "{1} in {0}", Req(0, 1) },
            { "Run Outlook macro", "Run Outlook macro", "{2}", Req(2) },

            // E-mails
            { "Send email with plain text", "Send email", "To {1}: {4}", Req(0, 1) },
            { "Send email with files, images or database data", "Send email", "To {1}: {4}", Req(0, 1) },
            { "Send email with status of active tasks", "Send task status", "To {1}", Req(0, 1) },
            { "Save emails to drive", "Save emails", saveEmailsDescription, Req(0, 1, 5) },
            { "Save email attachments to drive", "Save attachments", saveEmailsDescription, Req(0, 1, 5) },

            // Files and folders
            { "Copy / move / delete file", "{0} file", transferDescription, Req(0, 1), m => m.Parameters[0] == "Delete" || filled(m.Parameters, 2) },
            { "Copy / move / delete folder", "{0} folder", transferDescription, Req(0, 1), m => m.Parameters[0] == "Delete" || filled(m.Parameters, 2) },
            { "Create folder", "Create folder", "{0}", Req(0) },
            { "Open folder", "Open folder", "{0}", Req(0) },
            { "Rename file", "Rename file", "{0} -> {1}", Req(0, 1) },
            { "Rename folder", "Rename folder", "{0} -> {1}", Req(0, 1) },
            { "Zip file / folder", "Zip", "{1} -> {2}", Req(1, 2) },
            { "Unzip file", "Unzip", "{1} -> {2}", Req(1, 2) },
            { "Backup task configs", "Backup task configs", "To {2}", Req(2) },
            { "Restore task configs", "Restore task configs", "From {2}", Req(2) },

            // Programs
            { "Run a program", "Run program", "{0} {1}", Req(0) },
            { "Stop a program", "Stop program", "{0}", Req(0) },

            // Scripts
            { "Run a VB script", "Run VB script", "{0} {1}", Req(0) },
            { "Run a Python script", "Run Python script", "{0} {1}", Req(0) },
            { "Run an R script", "Run R script", "{0} {1}", Req(0) },
            { "Run a Powershell script", "Run Powershell script", "{0} {1}", Req(0) },
            { "Run a Javascript", "Run Javascript", "{0} {1}", Req(0) },

            // Computer
            { "Lock computer", "Lock computer", "", Req() },
            { "Log off from computer", "Log off", "", Req() },
            { "Restart computer", "Restart computer", "", Req() },
            { "Shut down computer", "Shut down computer", "", Req() },
            { "Display a message", "Display message", "{0}", Req(0) },
            { "Print a document", "Print document", "{0}", Req(0) },
            { "Playback / record mouse and keyboard", "Play back mouse and keyboard", recordingDescription, Req(0) },
            { "Move the mouse", "Move the mouse", "To {0}, {1}", Req(0, 1), m => new[] { 0, 1 }.All(i => m.Parameters[i].StartsWith("=") || numberOrEmpty(m.Parameters, i)) },

            // Excel
            { "Copy-paste Excel data", "{6} Excel data", "{0} ({1}) -> {3} ({4})", Req(0, 1, 3, 4, 6, 7), m => filled(m.Parameters, 2) == filled(m.Parameters, 5) },
            { "Clear Excel data", "Clear Excel data", "{0} ({1}) {2}", Req(0, 1, 2, 3) },
            { "Set Excel range value / formula", "Set Excel range", "{0} ({1}) {2} = {3}", Req(0, 1, 2) },
            { "Refresh Excel workbook", "Refresh Excel workbook", "{0}", Req(0), m => numberOrEmpty(m.Parameters, 1) },
            { "Recalculate Excel workbook", "Recalculate Excel workbook", "{0}", Req(0), m => numberOrEmpty(m.Parameters, 1) },
            { "Open Excel workbook", "Open Excel workbook", "{0}", Req(0) },
            { "Transfer Excel data to text file", "Excel to text file", "{0} ({1}) -> {3}", Req(0, 1, 3) },
            { "Transfer Excel data to Access", "Excel to Access", "{0} ({1}) -> {3} ({4})", Req(0, 1, 2, 3, 4) },
            { "Transfer text file data to Excel", "Text file to Excel", "{0} -> {2} ({3})", Req(0, 1, 2), m => m.Parameters[1].Length == 1 },
            { "Print Excel data to PDF", "Excel to PDF", "{0} ({1}) -> {3}", Req(0, 1, 3) },
            { "Convert Excel range to screenshot", "Excel range to image", "{0} ({1}) {2} -> {3}", Req(0, 1, 2, 3) },

            // Access
            { "Run Access query / SQL", "Run Access query", "{0}: {1}", Req(0, 1) },
            { "Transfer Access data to Excel file", "Access to Excel", "{0} -> {3} ({5})", Req(0, 1, 3) },
            { "Transfer Access data to text file", "Access to text file", "{0} -> {3}", Req(0, 1, 3) },

            // ODBC
            { "Run ODBC database SQL / stored procedure", "Run ODBC SQL", "{0}: {1}", Req(0, 1) },
            { "Transfer ODBC database data to Excel file", "ODBC to Excel", "{0} -> {3} ({5})", Req(0, 1, 3) },
            { "Transfer ODBC database data to text file", "ODBC to text file", "{0} -> {3}", Req(0, 1, 3) },

            // Word
            { "Convert Word to PDF", "Word to PDF", "{0} -> {1}", Req(0, 1) },
            { "Open Word document", "Open Word document", "{0}", Req(0) },
            { "Refresh Word links", "Refresh Word links", "{0}", Req(0) },
            { "Replace Word text", "Replace Word text", "{0}: {1} -> {2}", Req(0, 1) },
            { "Transfer Excel range to Word", "Excel range to Word", "{0} ({1}) -> {3}", Req(0, 1, 3) },
            { "Transfer Excel chart to Word", "Excel chart to Word", "{0} ({1}) {2} -> {3}", Req(0, 1, 2, 3) },

            // PDF
            { "Merge PDF files", "Merge PDF", pdfMergeDescription, Req(0, 2) },
            { "Split PDF file", "Split PDF", pdfSplitDescription, Req(0) },
            { "Delete pages from PDF", "Delete PDF pages", pdfDeleteDescription, Req(0, 2) },
            { "Convert images to PDF", "Images to PDF", "{0} -> {1}", Req(0, 1) },

            // Web, FTP and SFTP
            { "Open website", "Open website", "{0}", Req(0) },
            { "Download file from website", "Download file", "{0} -> {1}", Req(0, 1) },
            { "Download file with FTP", "FTP download", "{0}: {1} -> {2}", Req(0, 1, 2) },
            { "Download folder with FTP", "FTP folder download", "{0}: {1} -> {2}", Req(0, 1, 2) },
            { "Upload file with FTP", "FTP upload", "{1} -> {0}: {2}", Req(0, 1, 2) },
            { "Upload folder with FTP", "FTP folder upload", "{1} -> {0}: {2}", Req(0, 1, 2) },
            { "Delete file with FTP", "FTP delete", "{0}: {1}", Req(0, 1) },
            { "Transfer file from FTP to FTP", "FTP transfer", withMoveNote("{0}: {1} -> {2}: {3}"), Req(0, 1, 2, 3) },
            { "Download file with SFTP", "SFTP download", "{0}: {1} -> {2}", Req(0, 1, 2) },
            { "Upload file with SFTP", "SFTP upload", "{1} -> {0}: {2}", Req(0, 1, 2) },
            { "Delete file with SFTP", "SFTP delete", "{0}: {1}", Req(0, 1) },
            { "Transfer file from SFTP to SFTP", "SFTP transfer", withMoveNote("{0}: {1} -> {2}: {3}"), Req(0, 1, 2, 3) },
            { "Copy / move file with SFTP", "SFTP copy / move", withMoveNote("{0}: {1} -> {2}"), Req(0, 1, 2) },

            // PGP
            { "Generate a PGP key", "Generate PGP key", "{3} -> {0}, {1}", Req(0, 1, 3, 4) },
            { "Encrypt a file with PGP", "Encrypt with PGP", "{0} -> {1} (key {2})", Req(0, 1, 2) },
            { "Decrypt a file with PGP", "Decrypt with PGP", "{0} -> {1} (key {2})", Req(0, 1, 2, 3) },

            { "No action", "No action", "", Req() },
        };

        /// <summary>
        /// One row per trigger type (the types of the trigger editor): type, description, the
        /// Parameters indexes that must hold text, and optionally a further check.
        /// </summary>
        private static readonly TriggerTypeTable triggerTypes = new TriggerTypeTable
        {
            { "On time", timeDescription, Req(0, 1), timeCheck },
            { "File created", "{0}", Req(0), t => dateOrEmpty(t.Parameters, 1) },
            { "File modified", "{0}", Req(0), t => dateOrEmpty(t.Parameters, 1) },
            { "File deleted", "{0}", Req(0), t => dateOrEmpty(t.Parameters, 1) },
            { "Another task done", anotherTaskDescription, Req(0), t => t.Parameters[0].All(char.IsDigit) && dateOrEmpty(t.Parameters, 1) },
            { "Another task error", anotherTaskDescription, Req(0), t => t.Parameters[0].All(char.IsDigit) && dateOrEmpty(t.Parameters, 1) },
            { "Email received", emailDescription, Req(0, 5), t => numberOrEmpty(t.Parameters, 5) },
            { "ODBC SQL / sproc returns records", "{0}: {1}", Req(0, 1, 2), t => numberOrEmpty(t.Parameters, 2) },
            { "At computer startup", startupDescription, Req(), t => numberOrEmpty(t.Parameters, 0) },
            { "At computer wake up from sleep", "When the computer wakes up", Req() },
            { "At computer unlock", "When the computer is unlocked", Req() },
            { "At computer lock", "When the computer is locked", Req() },
            { "No trigger", "Only when started manually", Req() },
        };

        private static readonly string[] weekDays = { "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday", "Sunday" };

        /// <summary>
        /// True when every field the action's type needs is filled. An action without a type is
        /// never complete; a type without a row in methodTypes needs nothing.
        /// </summary>
        public bool validateMethod(Method method)
        {
            if (method == null || String.IsNullOrEmpty(method.Type) || method.Parameters == null)
            {
                return false;
            }
            MethodType entry = methodTypes.Find(method.Type);
            if (entry == null)
            {
                return true;
            }
            return entry.Required.All(i => filled(method.Parameters, i)) && (entry.Check == null || entry.Check(method));
        }

        /// <summary>
        /// The short type shown as a card's header, e.g. "Copy file" for "Copy / move / delete file".
        /// </summary>
        public string getSimplifiedMethodType(Method method)
        {
            MethodType entry = methodTypes.Find(method.Type);
            if (entry == null)
            {
                return method.Type;
            }
            return oneLine(entry.Header(method));
        }

        /// <summary>
        /// The action's details from its parameters. Mode "subheading" (and "") gives the details
        /// alone, as the cards show them under the header; any other mode puts the short type in
        /// front.
        /// </summary>
        public string getMethodDescription(Method method, string mode)
        {
            MethodType entry = methodTypes.Find(method.Type);
            string description = "";
            if (entry != null && method.Parameters != null)
            {
                description = oneLine(entry.Description(method));
            }
            if (mode == "subheading" || mode == "")
            {
                return description;
            }
            return getSimplifiedMethodType(method) + (description != "" ? ": " + description : "");
        }

        public string getIconMethods(string type)
        {
            return blankIcon;
        }

        /// <summary>
        /// True when every field the trigger's type needs is filled and readable by the scheduler.
        /// </summary>
        public bool validateTrigger(Trigger trigger)
        {
            if (trigger == null || String.IsNullOrEmpty(trigger.Type) || trigger.Parameters == null)
            {
                return false;
            }
            TriggerType entry = triggerTypes.Find(trigger.Type);
            if (entry == null)
            {
                return true;
            }
            return entry.Required.All(i => filled(trigger.Parameters, i)) && (entry.Check == null || entry.Check(trigger));
        }

        /// <summary>
        /// The trigger's details. Mode "subheading" (and "") gives the details alone, as the cards
        /// show them under the trigger type; any other mode puts the type in front.
        /// </summary>
        public string getTriggerDescription(Trigger trigger, string mode)
        {
            TriggerType entry = triggerTypes.Find(trigger.Type);
            string description = "";
            if (entry != null && trigger.Parameters != null)
            {
                description = oneLine(entry.Description(trigger));
            }
            if (mode == "subheading" || mode == "")
            {
                return description;
            }
            return trigger.Type + (description != "" ? ": " + description : "");
        }

        public string getIconTriggers(string type)
        {
            return blankIcon;
        }

        /// <summary>
        /// Puts a comma list of weekdays ("Friday,Monday") into week order ("Monday,Friday"),
        /// Monday first. Names that are no weekday are dropped, and so are repeats.
        /// </summary>
        public string orderTimeTriggerWeekly(string days)
        {
            if (days == null)
            {
                return "";
            }
            List<string> chosen = days.Split(',').Select(d => d.Trim()).ToList();
            return String.Join(",", weekDays.Where(d => chosen.Contains(d)));
        }

        /// <summary>
        /// One line for an e-mail attachment entry: kind¢path (File), kind¢path¢tag (Image) or
        /// kind¢ODBC connection¢SQL¢table tag (Database data). The attachments grid shows it, and
        /// editing or deleting a row finds its entry by this text.
        /// </summary>
        public string getAttachmentDescription(string attachment)
        {
            if (String.IsNullOrEmpty(attachment))
            {
                return "";
            }
            string[] fields = attachment.Split('¢');
            string field1 = fields.Length > 1 ? fields[1] : "";
            string field2 = fields.Length > 2 ? fields[2] : "";
            string field3 = fields.Length > 3 ? fields[3] : "";
            if (fields[0] == "File")
            {
                return "File: " + field1;
            }
            if (fields[0] == "Image")
            {
                return "Image " + field2 + ": " + field1;
            }
            if (fields[0] == "Database data")
            {
                return oneLine("Database data " + field3 + ": " + field1 + " - " + field2);
            }
            return oneLine(attachment.Replace('¢', ' '));
        }

        #region Descriptions and checks used by the tables

        private static int[] Req(params int[] indexes)
        {
            return indexes;
        }

        private static bool filled(IList<string> parameters, int index)
        {
            return index < parameters.Count && parameters[index] != null && parameters[index].Trim() != "";
        }

        private static bool numberOrEmpty(IList<string> parameters, int index)
        {
            int number;
            return !filled(parameters, index) || Int32.TryParse(parameters[index], out number);
        }

        private static bool dateOrEmpty(IList<string> parameters, int index)
        {
            DateTime date;
            return !filled(parameters, index) || DateTime.TryParse(parameters[index], out date);
        }

        /// <summary>
        /// Fills a format string with the parameters; an index past the last parameter (or no
        /// parameters at all) gives "".
        /// </summary>
        private static string format(string text, IList<string> parameters)
        {
            object[] values = new object[20];
            for (int i = 0; i < values.Length; i++)
            {
                values[i] = parameters != null && i < parameters.Count && parameters[i] != null ? parameters[i] : "";
            }
            return String.Format(CultureInfo.InvariantCulture, text, values);
        }

        private static string oneLine(string text)
        {
            return text.Replace("\r\n", " ").Replace('\n', ' ').Replace('\r', ' ').Trim();
        }

        private static string transferDescription(Method method)
        {
            if (method.Parameters[0] == "Delete")
            {
                return method.Parameters[1];
            }
            return method.Parameters[1] + " -> " + method.Parameters[2];
        }

        /// <summary>
        /// The description of the FTP / SFTP transfers and the SFTP copy, marked when Parameters[4]
        /// says the source is moved.
        /// </summary>
        private static Func<Method, string> withMoveNote(string text)
        {
            return m => format(text, m.Parameters) + (filled(m.Parameters, 4) && m.Parameters[4].ToLower() == "true" ? " (move)" : "");
        }

        /// <summary>
        /// Parameters of both e-mail savers: [0] account, [1] folder, [2] subject and [3] sender
        /// filters, [4] attachment name filter (attachments only), [5]/[6] period and unit.
        /// </summary>
        private static string saveEmailsDescription(Method method)
        {
            string description = format("{0} (last {5} {6}) -> {1}", method.Parameters);
            if (filled(method.Parameters, 2))
            {
                description += format(", subject contains \"{2}\"", method.Parameters);
            }
            if (filled(method.Parameters, 3))
            {
                description += format(", sender contains \"{3}\"", method.Parameters);
            }
            if (filled(method.Parameters, 4) && method.Type == "Save email attachments to drive")
            {
                description += format(", name contains \"{4}\"", method.Parameters);
            }
            return description;
        }

        /// <summary>
        /// A recording is a '÷'-separated list of steps; the card shows how many there are.
        /// </summary>
        private static string recordingDescription(Method method)
        {
            return format("{0}", method.Parameters).Split('÷').Count(s => s != "") + " recorded step(s)";
        }

        private static string pdfMergeDescription(Method method)
        {
            if (filled(method.Parameters, 1))
            {
                return format("{0} + {1} -> {2}", method.Parameters);
            }
            return format("{0} -> {2}", method.Parameters);
        }

        private static string pdfSplitDescription(Method method)
        {
            string description = filled(method.Parameters, 1) ? format("{0} -> {1}", method.Parameters) : format("{0}", method.Parameters);
            if (filled(method.Parameters, 2))
            {
                description += format(" (pages {2})", method.Parameters);
            }
            return description;
        }

        private static string pdfDeleteDescription(Method method)
        {
            string description = format("Pages {2} of {0}", method.Parameters);
            if (filled(method.Parameters, 1))
            {
                description += format(" -> {1}", method.Parameters);
            }
            return description;
        }

        /// <summary>
        /// Parameters of "On time": [0] recurrence, [1] time, [2] weekdays, [3]/[4] from/to hour
        /// (high frequency), [4] day of month and [5] "working day"/"calendar day" (monthly),
        /// [6]/[7] interval and unit (high frequency), [9] start date, [10] day/week cycle.
        /// </summary>
        private static bool timeCheck(Trigger trigger)
        {
            IList<string> p = trigger.Parameters;
            TimeSpan time;
            DateTime date;
            int number;
            if (p.Count < 11 || !TimeSpan.TryParseExact(p[1], "hh\\:mm\\:ss", CultureInfo.InvariantCulture, out time) || !DateTime.TryParse(p[9], out date))
            {
                return false;
            }
            switch (p[0])
            {
                case "Daily":
                    return Int32.TryParse(p[10], out number);
                case "Weekly":
                    return filled(p, 2) && Int32.TryParse(p[10], out number);
                case "Monthly":
                    return filled(p, 5) && Int32.TryParse(p[4], out number);
                case "Once":
                    return true;
                case "High frequency":
                    return filled(p, 2) && filled(p, 7) && Int32.TryParse(p[3], out number) && Int32.TryParse(p[4], out number)
                        && Int32.TryParse(p[6], out number) && number > 0;
                default:
                    return false;
            }
        }

        private static string timeDescription(Trigger trigger)
        {
            IList<string> p = trigger.Parameters;
            switch (p[0])
            {
                case "Daily":
                    return format("Daily at {1}", p);
                case "Weekly":
                    return format("Weekly on {2} at {1}", p).Replace(",", ", ");
                case "Monthly":
                    return format("Monthly on {5} {4} at {1}", p);
                case "Once":
                    return format("Once on {9} at {1}", p);
                case "High frequency":
                    return format("Every {6} {7}(s) from {3}h to {4}h on {2}", p).Replace(",", ", ");
                default:
                    return format("{0} {1}", p);
            }
        }

        /// <summary>
        /// The trigger keeps the other task's ID; its name comes from the main window's task list,
        /// in a method of its own so that nothing else here needs the window's type.
        /// </summary>
        private static string anotherTaskDescription(Trigger trigger)
        {
            try
            {
                return taskName(Int32.Parse(trigger.Parameters[0]));
            }
            catch (Exception)
            {
                return "Task " + trigger.Parameters[0];
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string taskName(int id)
        {
            return CalvaRex.MainWindow.userTasks.Find(t => t.ID == id).Name;
        }

        private static string emailDescription(Trigger trigger)
        {
            string description = format("{0}", trigger.Parameters);
            if (filled(trigger.Parameters, 2))
            {
                description += format(", subject contains \"{2}\"", trigger.Parameters);
            }
            if (filled(trigger.Parameters, 3))
            {
                description += format(", sender contains \"{3}\"", trigger.Parameters);
            }
            return description;
        }

        private static string startupDescription(Trigger trigger)
        {
            if (filled(trigger.Parameters, 0))
            {
                return format("{0} minute(s) after the computer starts", trigger.Parameters);
            }
            return "When the computer starts";
        }

        #endregion

        #region The tables' row types

        private class MethodType
        {
            public Func<Method, string> Header;
            public Func<Method, string> Description;
            public int[] Required;
            public Func<Method, bool> Check;
        }

        private class MethodTypeTable : IEnumerable
        {
            private readonly Dictionary<string, MethodType> rows = new Dictionary<string, MethodType>();

            public void Add(string type, string header, string description, int[] required, Func<Method, bool> check = null)
            {
                Add(type, header, m => format(description, m.Parameters), required, check);
            }

            public void Add(string type, string header, Func<Method, string> description, int[] required, Func<Method, bool> check = null)
            {
                rows.Add(type, new MethodType { Header = m => format(header, m.Parameters), Description = description, Required = required, Check = check });
            }

            public MethodType Find(string type)
            {
                MethodType row;
                return type != null && rows.TryGetValue(type, out row) ? row : null;
            }

            public IEnumerator GetEnumerator()
            {
                return rows.GetEnumerator();
            }
        }

        private class TriggerType
        {
            public Func<Trigger, string> Description;
            public int[] Required;
            public Func<Trigger, bool> Check;
        }

        private class TriggerTypeTable : IEnumerable
        {
            private readonly Dictionary<string, TriggerType> rows = new Dictionary<string, TriggerType>();

            public void Add(string type, string description, int[] required, Func<Trigger, bool> check = null)
            {
                Add(type, t => format(description, t.Parameters), required, check);
            }

            public void Add(string type, Func<Trigger, string> description, int[] required, Func<Trigger, bool> check = null)
            {
                rows.Add(type, new TriggerType { Description = description, Required = required, Check = check });
            }

            public TriggerType Find(string type)
            {
                TriggerType row;
                return type != null && rows.TryGetValue(type, out row) ? row : null;
            }

            public IEnumerator GetEnumerator()
            {
                return rows.GetEnumerator();
            }
        }

        #endregion
    }
}
