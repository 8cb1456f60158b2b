using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.Mail;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using Microsoft.Win32;
using ClosedXML.Excel;
using ExcelDataReader;
using CalvaRex;

namespace tasker
{
    /// <summary>
    /// Shared helpers of the window, the Scheduler and the action library: configs, formulas,
    /// passwords, accounts, tasks, files, startup, theme and the CalvaRex service.
    /// </summary>
    public partial class UtilLibrary
    {
        /// <summary>
        /// The dynamic variables formulas may name, and the ODBC connections their "Database data"
        /// sources use. Every part of the program has its own UtilLibrary, so the Scheduler's
        /// loadUserData hands its lists in here once for all.
        /// </summary>
        public static List<DynamicVariable> userDynamicVariables = new List<DynamicVariable>();
        public static List<ODBCConnection> userODBCAccounts = new List<ODBCConnection>();

        private const string serviceName = "CalvaRexService";

        // Parallel actions write the task list and the log at the same time.
        private static readonly object fileLock = new object();

        #region Configs

        /// <summary>
        /// Reads appSettings.xml from the given folder. A first start (no file) gets the defaults.
        /// "(same as exe path)" or an empty configs path means the folder read from, and the path
        /// ends with a separator because the Scheduler appends file names to it.
        /// </summary>
        public AppSettings readAppSettings(string dir)
        {
            AppSettings appSettings = readXml<AppSettings>(Path.Combine(dir, "appSettings.xml"));
            if (string.IsNullOrEmpty(appSettings.configsPath) || appSettings.configsPath.Contains("(same as"))
            {
                appSettings.configsPath = dir;
            }
            appSettings.configsPath = appSettings.configsPath.TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            return appSettings;
        }

        public void writeAppConfigs(string dir, AppSettings appSettings)
        {
            writeXml(Path.Combine(dir, "appSettings.xml"), appSettings);
        }

        /// <summary>
        /// The task list: config.xml, or with serviceCopy configService.xml, the copy the service
        /// works on and the window's config monitor reads the run states from.
        /// </summary>
        public List<TaskConfig> readConfigs(AppSettings appSettings, bool serviceCopy)
        {
            return readXml<List<TaskConfig>>(configFile(appSettings, serviceCopy ? "configService.xml" : "config.xml"));
        }

        public void writeConfigs(List<TaskConfig> userTasks, AppSettings appSettings, bool serviceCopy)
        {
            writeXml(configFile(appSettings, serviceCopy ? "configService.xml" : "config.xml"), userTasks);
        }

        public List<EmailAccount> readEmailConfigs(AppSettings appSettings)
        {
            return readXml<List<EmailAccount>>(configFile(appSettings, "emailConfig.xml"));
        }

        public void writeEmailConfigs(List<EmailAccount> userEmailAccounts, AppSettings appSettings)
        {
            writeXml(configFile(appSettings, "emailConfig.xml"), userEmailAccounts);
        }

        public List<ODBCConnection> readODBCConfigs(AppSettings appSettings)
        {
            return readXml<List<ODBCConnection>>(configFile(appSettings, "odbcConfig.xml"));
        }

        public void writeODBCConfigs(List<ODBCConnection> odbcAccounts, AppSettings appSettings)
        {
            writeXml(configFile(appSettings, "odbcConfig.xml"), odbcAccounts);
        }

        public List<FTPConnection> readFTPConfigs(AppSettings appSettings)
        {
            return readXml<List<FTPConnection>>(configFile(appSettings, "ftpConfig.xml"));
        }

        public void writeFTPConfigs(List<FTPConnection> ftpAccounts, AppSettings appSettings)
        {
            writeXml(configFile(appSettings, "ftpConfig.xml"), ftpAccounts);
        }

        public List<DynamicVariable> readDynamicVariableConfigs(AppSettings appSettings)
        {
            return readXml<List<DynamicVariable>>(configFile(appSettings, "dynamicVariables.xml"));
        }

        public void writeDynamicVariableConfigs(List<DynamicVariable> dynamicVariables, AppSettings appSettings)
        {
            writeXml(configFile(appSettings, "dynamicVariables.xml"), dynamicVariables);
        }

        /// <summary>
        /// Appends one line to log.txt in the configs folder.
        /// </summary>
        public void writeToLogFile(AppSettings appSettings, string text)
        {
            lock (fileLock)
            {
                File.AppendAllText(configFile(appSettings, "log.txt"), text + Environment.NewLine);
            }
        }

        /// <summary>
        /// Tells a running service that the configs changed: its Scheduler reloads them when the
        /// write time of serviceComms.txt moves on.
        /// </summary>
        public void notifyService(AppSettings appSettings)
        {
            File.WriteAllText(configFile(appSettings, "serviceComms.txt"), DateTime.Now.ToString());
        }

        // A file of the configs folder; "(same as exe path)", as the settings window hands it back,
        // is the config folder beside the program, as MainWindow's config monitor reads it.
        private string configFile(AppSettings appSettings, string fileName)
        {
            string folder = appSettings.configsPath;
            if (string.IsNullOrEmpty(folder) || folder.Contains("(same as"))
            {
                folder = AppDomain.CurrentDomain.BaseDirectory + "\\config\\";
            }
            return Path.Combine(folder, fileName);
        }

        // A missing file reads as a new object: an empty list or the default settings.
        private T readXml<T>(string path) where T : new()
        {
            if (!File.Exists(path))
            {
                return new T();
            }
            lock (fileLock)
            {
                using (StreamReader reader = new StreamReader(path))
                {
                    return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
                }
            }
        }

        private void writeXml<T>(string path, T content)
        {
            lock (fileLock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                using (StreamWriter writer = new StreamWriter(path))
                {
                    new XmlSerializer(typeof(T)).Serialize(writer, content);
                }
            }
        }

        #endregion

        #region Passwords

        /// <summary>
        /// Passwords and connection strings are stored protected for the current Windows user
        /// (DPAPI), as base64 text. An empty (or null) text stays empty, as the account windows expect.
        /// </summary>
        public string Protect(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return "";
            }
            return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(text), null, DataProtectionScope.CurrentUser));
        }

        public string Unprotect(string protectedText)
        {
            if (string.IsNullOrEmpty(protectedText))
            {
                return "";
            }
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(protectedText), null, DataProtectionScope.CurrentUser));
        }

        #endregion

        #region Formulas and dynamic variables

        /// <summary>
        /// A parameter starting with "=" is an Excel formula, for example
        /// ="C:\MyFile_" &amp; TEXT(NOW(),"YYYYMMDD") &amp; ".txt", evaluated by ClosedXML; the
        /// dynamic variables it names are read from their sources now and are workbook names of
        /// the formula. Anything else comes back unchanged. A formula that cannot be evaluated,
        /// or a variable whose source cannot be read, throws.
        /// </summary>
        public string parseFormula(string formula)
        {
            if (formula == null || !formula.StartsWith("="))
            {
                return formula;
            }
            return evaluateFormula(formula, userDynamicVariables.ToList()).ToString();
        }

        private XLCellValue evaluateFormula(string formula, List<DynamicVariable> variables)
        {
            using (XLWorkbook workbook = new XLWorkbook())
            {
                IXLWorksheet sheet = workbook.AddWorksheet("Formula");
                int row = 1;
                // Names are looked for outside the formula's text constants.
                string formulaNames = Regex.Replace(formula, "\"[^\"]*\"", "\"\"");
                foreach (DynamicVariable variable in variables)
                {
                    if (Regex.IsMatch(formulaNames, @"(?<![\w.])" + Regex.Escape(variable.Name) + @"(?![\w.(])", RegexOptions.IgnoreCase))
                    {
                        // The value keeps its type in a cell (text stays text, dates stay dates),
                        // and the variable's name refers to that cell. A formula variable may name
                        // the others, but not itself.
                        IXLCell cell = sheet.Cell(row++, 1);
                        cell.SetValue(readDynamicVariable(variable, variables.Where(v => v != variable).ToList()));
                        workbook.NamedRanges.Add(variable.Name, cell.AsRange());
                    }
                }
                XLCellValue value = sheet.Evaluate(formula.Substring(1));
                if (value.IsError)
                {
                    throw new Exception("The formula " + formula + " gives " + value + ".");
                }
                return value;
            }
        }

        /// <summary>
        /// The value of a dynamic variable, read from its source. Parameters[0] is the list
        /// separator, the others depend on the source: Formula (1: formula or text), Text file
        /// (1: path, 2: skip first line, 3: delimiter, 4: column, 5: row), Excel file (1: path,
        /// 2: sheet, 3: range), Database data (1: ODBC connection name, 2: SQL). The values are
        /// the column's cells from the row on (text file), the range's used cells (Excel) or the
        /// first column of the query's rows (database). A single value is the first of them, as
        /// read; a list is all of them joined by the separator. Paths and SQL may be formulas.
        /// </summary>
        private XLCellValue readDynamicVariable(DynamicVariable variable, List<DynamicVariable> otherVariables)
        {
            var p = variable.Parameters;
            Func<string, string> parse = s => s.StartsWith("=") ? evaluateFormula(s, otherVariables).ToString() : s;
            List<XLCellValue> values = new List<XLCellValue>();
            if (variable.Source == "Formula")
            {
                values.Add(p[1].StartsWith("=") ? evaluateFormula(p[1], otherVariables) : p[1]);
            }
            else if (variable.Source == "Text file")
            {
                int column = p[4] == "" ? 0 : int.Parse(p[4]);
                int row = p[5] == "" ? 1 : int.Parse(p[5]);
                foreach (string line in File.ReadAllLines(parse(p[1])).Skip((p[2].ToLower() == "true" ? 1 : 0) + row - 1))
                {
                    values.Add(column == 0 || p[3] == "" ? line : line.Split(new string[] { p[3] }, StringSplitOptions.None)[column - 1]);
                }
            }
            else if (variable.Source == "Excel file")
            {
                using (FileStream stream = new FileStream(parse(p[1]), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (XLWorkbook workbook = new XLWorkbook(stream))
                {
                    values.AddRange(workbook.Worksheet(p[2]).Range(p[3]).CellsUsed().Select(c => c.Value));
                }
            }
            else if (variable.Source == "Database data")
            {
                ODBCConnection odbcAccount = userODBCAccounts.Find(x => x.Name == p[1]);
                if (odbcAccount == null)
                {
                    throw new Exception("ODBC connection '" + p[1] + "' of dynamic variable '" + variable.Name + "' not found.");
                }
                using (OdbcConnection connection = new OdbcConnection(odbcAccount.Encryption == "True" ? Unprotect(odbcAccount.ConnectionString) : odbcAccount.ConnectionString))
                {
                    connection.Open();
                    using (OdbcDataReader reader = new OdbcCommand(parse(p[2]), connection).ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            values.Add(XLCellValue.FromObject(reader.GetValue(0), CultureInfo.InvariantCulture));
                        }
                    }
                }
            }
            if (variable.Type == "List")
            {
                return string.Join(p[0], values);
            }
            return values.Count > 0 ? values[0] : "";
        }

        #endregion

        #region Tasks

        /// <summary>
        /// A deep copy of a task. With keepIdentity the copy keeps ID, OrderID and name; without,
        /// it is a new task: the next free ID and OrderID of the window's task list, and the name
        /// marked as a copy.
        /// </summary>
        public TaskConfig cloneTask(TaskConfig task, bool keepIdentity)
        {
            return cloneTask(task, keepIdentity, CalvaRex.MainWindow.userTasks);
        }

        internal TaskConfig cloneTask(TaskConfig task, bool keepIdentity, List<TaskConfig> userTasks)
        {
            TaskConfig clone = deepCopy(task);
            if (!keepIdentity)
            {
                clone.ID = getAvailableUserTaskID(userTasks);
                clone.OrderID = getAvailableUserTaskOrderID(userTasks);
                clone.Name = task.Name + " (copy)";
            }
            return clone;
        }

        public Method cloneMethod(Method method)
        {
            return deepCopy(method);
        }

        /// <summary>
        /// One task from several: the first task's settings, and the triggers and the actions of
        /// all of them in their order. Without keepIdentity it is a new task named after all of
        /// them.
        /// </summary>
        public TaskConfig mergeTasks(List<TaskConfig> tasks, bool keepIdentity)
        {
            return mergeTasks(tasks, keepIdentity, CalvaRex.MainWindow.userTasks);
        }

        internal TaskConfig mergeTasks(List<TaskConfig> tasks, bool keepIdentity, List<TaskConfig> userTasks)
        {
            TaskConfig merged = cloneTask(tasks[0], keepIdentity, userTasks);
            for (int i = 1; i < tasks.Count; i++)
            {
                merged.Triggers.AddRange(deepCopy(tasks[i].Triggers));
                merged.Methods.AddRange(deepCopy(tasks[i].Methods));
            }
            if (!keepIdentity)
            {
                merged.Name = string.Join(" + ", tasks.Select(t => t.Name));
            }
            return merged;
        }

        /// <summary>
        /// One above the highest ID in use, so a deleted task's ID, which "Another task" triggers
        /// may name, is not given again.
        /// </summary>
        public int getAvailableUserTaskID()
        {
            return getAvailableUserTaskID(CalvaRex.MainWindow.userTasks);
        }

        internal int getAvailableUserTaskID(List<TaskConfig> userTasks)
        {
            return userTasks.Select(t => t.ID).DefaultIfEmpty(0).Max() + 1;
        }

        /// <summary>
        /// The place after the last task.
        /// </summary>
        public int getAvailableUserTaskOrderID()
        {
            return getAvailableUserTaskOrderID(CalvaRex.MainWindow.userTasks);
        }

        internal int getAvailableUserTaskOrderID(List<TaskConfig> userTasks)
        {
            return userTasks.Select(t => t.OrderID).DefaultIfEmpty(0).Max() + 1;
        }

        private T deepCopy<T>(T item)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(T));
            using (StringWriter writer = new StringWriter())
            {
                serializer.Serialize(writer, item);
                using (StringReader reader = new StringReader(writer.ToString()))
                {
                    return (T)serializer.Deserialize(reader);
                }
            }
        }

        #endregion

        #region Lookups and files

        /// <summary>
        /// The stored connection of this type ("FTP" / "SFTP") and host; an empty one (Host null)
        /// when none matches.
        /// </summary>
        public FTPConnection getFTPConnection(string type, string host, List<FTPConnection> ftpAccounts)
        {
            return ftpAccounts.Find(x => x.Type == type && x.Host == host) ?? new FTPConnection();
        }

        /// <summary>
        /// The stored account of this user name; an empty one when none matches.
        /// </summary>
        public EmailAccount getEmailAccount(string user, List<EmailAccount> emailAccounts)
        {
            return emailAccounts.Find(x => x.Username == user) ?? new EmailAccount();
        }

        /// <summary>
        /// The sheet names of an .xlsx/.xlsm/.xls workbook, read even while Excel has it open.
        /// </summary>
        public List<string> getExcelSheets(string path)
        {
            List<string> sheets = new List<string>();
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (IExcelDataReader reader = ExcelReaderFactory.CreateReader(stream))
            {
                do
                {
                    sheets.Add(reader.Name);
                } while (reader.NextResult());
            }
            return sheets;
        }

        /// <summary>
        /// True when the file exists and another handle keeps it from being opened alone.
        /// </summary>
        public bool isFileinUse(string path)
        {
            if (!File.Exists(path))
            {
                return false;
            }
            try
            {
                using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
                return false;
            }
            catch (IOException)
            {
                return true;
            }
        }

        /// <summary>
        /// An e-mail attachment of a file, with the file's dates.
        /// </summary>
        public Attachment newAttachment(string path)
        {
            Attachment attachment = new Attachment(path);
            attachment.ContentDisposition.CreationDate = File.GetCreationTime(path);
            attachment.ContentDisposition.ModificationDate = File.GetLastWriteTime(path);
            attachment.ContentDisposition.ReadDate = File.GetLastAccessTime(path);
            return attachment;
        }

        /// <summary>
        /// Releases an Office COM object so its process can end.
        /// </summary>
        public void releaseObject(object obj)
        {
            try
            {
                Marshal.ReleaseComObject(obj);
                obj = null;
            }
            catch (Exception)
            {
                obj = null;
            }
            finally
            {
                GC.Collect();
            }
        }

        /// <summary>
        /// Deletes a folder with everything in it, read-only files too.
        /// </summary>
        public void deleteDirectory(string path)
        {
            foreach (string file in Directory.GetFiles(path))
            {
                File.SetAttributes(file, FileAttributes.Normal);
                File.Delete(file);
            }
            foreach (string directory in Directory.GetDirectories(path))
            {
                deleteDirectory(directory);
            }
            Directory.Delete(path, false);
        }

        #endregion

        #region Windows: startup, theme, service

        /// <summary>
        /// Adds CalvaRex with the "startup" argument to the current user's Run key, or removes it.
        /// False when the key cannot be written.
        /// </summary>
        public bool setStartupInRegistry(bool add)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true))
                {
                    if (add)
                    {
                        key.SetValue("CalvaRex", "\"" + System.Reflection.Assembly.GetEntryAssembly().Location + "\" startup");
                    }
                    else
                    {
                        key.DeleteValue("CalvaRex", false);
                    }
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Swaps the paper and body brushes of the merged theme, which the windows use as dynamic
        /// resources. Does nothing without an application (the service).
        /// </summary>
        public void setTheme(bool dark)
        {
            if (System.Windows.Application.Current == null)
            {
                return;
            }
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                System.Windows.Application.Current.Resources["MaterialDesignPaper"] = new System.Windows.Media.SolidColorBrush(dark ? System.Windows.Media.Color.FromRgb(0x30, 0x30, 0x30) : System.Windows.Media.Colors.White);
                System.Windows.Application.Current.Resources["MaterialDesignBody"] = new System.Windows.Media.SolidColorBrush(dark ? System.Windows.Media.Color.FromArgb(0xDD, 0xFF, 0xFF, 0xFF) : System.Windows.Media.Color.FromArgb(0xDD, 0x00, 0x00, 0x00));
            });
        }

        public bool checkIfServiceInstalled()
        {
            return ServiceController.GetServices().Any(s => s.ServiceName == serviceName);
        }

        public bool isServiceRunning()
        {
            try
            {
                using (ServiceController service = new ServiceController(serviceName))
                {
                    return service.Status == ServiceControllerStatus.Running;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Installs CalvaRexService.exe, which sits beside CalvaRex.exe, with the .NET installer
        /// (InstallUtil); its log is service\calvarexservice.installlog. Needs admin rights.
        /// </summary>
        public bool installService()
        {
            return runServiceInstaller("");
        }

        public bool uninstallService()
        {
            return runServiceInstaller("/u ");
        }

        private bool runServiceInstaller(string option)
        {
            try
            {
                string logFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "service");
                Directory.CreateDirectory(logFolder);
                ProcessStartInfo installer = new ProcessStartInfo(Path.Combine(RuntimeEnvironment.GetRuntimeDirectory(), "InstallUtil.exe"),
                    option + "/LogToConsole=false /LogFile=\"" + Path.Combine(logFolder, "calvarexservice.installlog") + "\" \""
                    + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CalvaRexService.exe") + "\"");
                installer.UseShellExecute = false;
                installer.CreateNoWindow = true;
                using (Process process = Process.Start(installer))
                {
                    process.WaitForExit();
                    return process.ExitCode == 0;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Starts the service with the config folder and the scheduler's startupRun as its start
        /// arguments; it reads the window's configs from there and writes its run results to the
        /// service copy (configService.xml).
        /// </summary>
        public bool startService(string configDir, Scheduler scheduler)
        {
            try
            {
                using (ServiceController service = new ServiceController(serviceName))
                {
                    service.Start(new string[] { configDir, scheduler.startupRun.ToString() });
                    service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool stopService()
        {
            try
            {
                using (ServiceController service = new ServiceController(serviceName))
                {
                    if (service.Status != ServiceControllerStatus.Stopped)
                    {
                        service.Stop();
                        service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                    }
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Sets the account the service logs on with (Win32_Service.Change: StartName,
        /// StartPassword). False when Windows refuses it, e.g. an unknown account.
        /// </summary>
        public bool changeServiceLogon(string user, string pwd)
        {
            try
            {
                using (ManagementObject service = new ManagementObject("Win32_Service.Name='" + serviceName + "'"))
                {
                    object[] parameters = new object[11];
                    parameters[6] = user;
                    parameters[7] = pwd;
                    return Convert.ToUInt32(service.InvokeMethod("Change", parameters)) == 0;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        public string getServiceLogon()
        {
            using (ManagementObject service = new ManagementObject("Win32_Service.Name='" + serviceName + "'"))
            {
                return Convert.ToString(service["StartName"]);
            }
        }

        #endregion
    }
}
