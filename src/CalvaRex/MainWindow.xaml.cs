/*
 * Loads the app settings and the saved tasks, email, ODBC, FTP and dynamic-variable configs into
 * static lists, gives those same list objects to the Scheduler, and shows the tasks in the
 * TaskList grid. The grid and dialog handlers change userTasks, call refreshUI to redraw, persist
 * through utils.writeConfigs, and call utils.notifyService when scheduling is affected. Scheduling
 * runs either in-process through Scheduler or through a Windows service. In service mode a
 * background loop polls configService.xml and copies run status back into the tasks. Confirmation
 * dialogs report the user's answer through the shared uiResponse flag set by setUIResponse, and
 * callers read that flag after awaiting the dialog. Startup also shows the license and
 * run-at-startup prompts, checks a downloaded version file, and can update itself from a zip plus
 * a batch file or from an msi.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Xml.Serialization;
using System.Diagnostics;
using System.CodeDom;
using System.Threading;
using System.IO.Compression;
using System.Data.Sql;
using System.Data.SqlClient;
using System.Data.Odbc;
using System.Xml.Linq;
using System.Windows.Markup;
using System.Windows.Media.Animation;
using ADODB;
using DataTable = System.Data.DataTable;
using MailKit.Net.Smtp;
using MailKit.Net.Imap;
using MailKit;
using MimeKit;
using ExcelDataReader;
using Renci.SshNet;
using System.Security.Principal;
using System.Dynamic;
using tasker;

namespace CalvaRex
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Win32 import that returns the thread that created a window and writes the ID of the
        /// owning process into the out parameter.
        /// </summary>
        [DllImport("User32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out int lpdwProcessId);
        /// <summary>
        /// Any left press that reaches the window starts DragMove, so the window can be dragged
        /// from any area that doesn't handle the click itself.
        /// </summary>
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            DragMove();
        }
        protected override void OnStateChanged(EventArgs e)
        {
            // Minimizing hides the window completely, leaving only the tray icon; a double-click
            // on nIcon shows it again.
            if(WindowState == System.Windows.WindowState.Minimized) {
                Hide();
            }
            base.OnStateChanged(e);
        }

        /// <summary>
        /// Major.minor of the entry assembly as a double, set in the constructor and compared with
        /// the numbers read from the downloaded version file.
        /// </summary>
        private double appVersion;
        private bool installedVersion = false;
        private string[] commandArguments;
        /// <summary>
        /// These lists are static and are handed to the scheduler by reference in the constructor.
        /// Adding, removing or editing entries here therefore changes the scheduler's view too, as
        /// long as the list objects themselves are not replaced.
        /// </summary>
        public static AppSettings appSettings = new AppSettings();
        public static List<TaskConfig> userTasks = new List<TaskConfig>();
        public static List<EmailAccount> userEmailAccounts = new List<EmailAccount>();
        public static List<ODBCConnection> userODBCAccounts = new List<ODBCConnection>();
        public static List<FTPConnection> userFTPAccounts = new List<FTPConnection>();
        public static List<DynamicVariable> userDynamicVariables = new List<DynamicVariable>();

        private System.ComponentModel.BackgroundWorker worker = new System.ComponentModel.BackgroundWorker();
        private DateTime taskerStart = DateTime.Now;

        /// <summary>
        /// Size restored when leaving the enlarged state in windowMaximize; 1400 by 500 is the
        /// fallback when the saved size already fills the work area.
        /// </summary>
        public double previousHeight = 500;
        public double previousWidth = 1400;
        private MethodLibary methods = new MethodLibary();
        private TriggerLibrary triggers = new TriggerLibrary();
        private UtilLibrary utils = new UtilLibrary();
        internal Scheduler scheduler = new Scheduler();
        /// <summary>
        /// Starts as the exe's base directory. The constructor may switch it to Documents\CalvaRex,
        /// and every config path in this class is built from it.
        /// </summary>
        internal string exePath = System.AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Recomputed on every pass of updateUIService from appSettings.configsPath.
        /// </summary>
        private string configsPath = System.AppDomain.CurrentDomain.BaseDirectory;
        private System.Windows.Forms.NotifyIcon nIcon = new System.Windows.Forms.NotifyIcon();
        /// <summary>
        /// Set to true only by setUIResponse when the user confirms a dialog. Each reader checks it
        /// after awaiting DialogHost.Show and resets it to false, so one confirmation is never
        /// counted twice.
        /// </summary>
        private bool uiResponse = false;
        /// <summary>
        /// Starts at window creation time, so the monitor imports only service writes made after
        /// the app launched.
        /// </summary>
        private DateTime lastModifiedConfigs = DateTime.Now;
        /// <summary>
        /// Guards startConfigMonitor so at most one polling loop ever runs.
        /// </summary>
        private bool configMonitorStarted = false;

        public MainWindow()
        {
            // Turns off the MaterialDesign transition animations for this window.
            MaterialDesignThemes.Wpf.Transitions.TransitionAssist.SetDisableTransitions(this, true);
            commandArguments = Environment.GetCommandLineArgs();
            var version = System.Reflection.Assembly.GetEntryAssembly().GetName().Version;
            appVersion = Double.Parse(version.ToString().Substring(0, version.ToString().IndexOf('.', version.ToString().IndexOf('.') + 1)), System.Globalization.CultureInfo.InvariantCulture);
            InitializeComponent();
            // ContentRendered fires after Loaded, so the license, startup and version prompts
            // appear only once the window is drawn and after handleStartupParams has run.
            this.ContentRendered += new EventHandler(handleAppStatupPrompts);
            this.Loaded += new RoutedEventHandler(handleStartupParams);

            bool adjustPaths = false;
            // Falls back to Documents\CalvaRex only when no config folder sits beside the exe and
            // one exists there. Changing the current directory makes relative paths resolve
            // against that folder as well.
            if (!Directory.Exists(exePath + "\\config") && Directory.Exists(Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\CalvaRex\\config\\"))
            {
                exePath = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\CalvaRex\\";
                adjustPaths = true  ;
                installedVersion = true;
                Directory.SetCurrentDirectory(exePath);
            }
            // Settings must be read first, because every later reader takes appSettings to find
            // the config folder.
            appSettings = utils.readAppSettings(exePath + "\\config\\");
            if(adjustPaths)
            {
                // In the Documents layout the stored configsPath is overridden, so tasks and
                // accounts are read from that folder and not from the saved value.
                appSettings.configsPath = exePath + "\\config\\";
            }
            userTasks = utils.readConfigs(appSettings, false);
            userEmailAccounts = utils.readEmailConfigs(appSettings);
            userODBCAccounts = utils.readODBCConfigs(appSettings);
            userFTPAccounts = utils.readFTPConfigs(appSettings);
            userDynamicVariables = utils.readDynamicVariableConfigs(appSettings);
            // The scheduler gets the same list objects and a back-reference to this window before
            // loadUserData runs.
            scheduler.appSettings = appSettings;
            scheduler.userTasks = userTasks;
            scheduler.userEmailAccounts = userEmailAccounts;
            scheduler.userODBCAccounts = userODBCAccounts;
            scheduler.userFTPAccounts = userFTPAccounts;
            scheduler.userDynamicVariables = userDynamicVariables;
            scheduler.UI = this;
            scheduler.loadUserData();
            // The order matters: the EXEPATH substitution (first run only) happens before
            // adjustLegacyTasks fills defaults and rewrites the task and FTP configs.
            setFirstStartupParameters();
            adjustLegacyTasks();
            try
            {
                utils.setTheme(appSettings.darkTheme);
                // A saved size is applied only when both sides are positive. A size equal to the
                // work area is treated as the enlarged state, and the window is moved to the
                // top-left of its screen.
                if ((appSettings.windowWidth > 0) && (appSettings.windowHeight > 0))
                {
                    this.Width = appSettings.windowWidth;
                    this.Height = appSettings.windowHeight;
                    if ((appSettings.windowWidth == System.Windows.SystemParameters.WorkArea.Width)
                        && (appSettings.windowHeight == System.Windows.SystemParameters.WorkArea.Height))
                    {
                        System.Windows.Forms.Screen thisScreen = System.Windows.Forms.Screen.FromHandle(new WindowInteropHelper(this).Handle);
                        Left = thisScreen.WorkingArea.Left;
                        Top = thisScreen.WorkingArea.Top;
                    }
                }
                for (int i = 0; i < userTasks.Count; i += 1)
                {
                    // Persisted NextRun values are cleared so that setTaskNextRunTimes computes
                    // fresh ones.
                    userTasks[i].NextRun = null;
                }
            }
            catch (Exception ex)
            {
                //do nothing
            }
            scheduler.setTaskNextRunTimes();
            refreshUI();

            //add notify icon and application context menu
            var iconStream = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/CalvaRex;component/calvarex.ico")).Stream;
            nIcon.Icon = new Icon(iconStream);
            nIcon.Visible = true;
            nIcon.DoubleClick += delegate (object sender, EventArgs args) {
                this.Show();
                this.WindowState = System.Windows.WindowState.Normal;
            };
            nIcon.Text = "CalvaRex";
            // When a balloon tip closes, the icon that raised it is hidden and disposed.
            nIcon.BalloonTipClosed += (sender, e) =>
            {
                var thisIcon = (System.Windows.Forms.NotifyIcon)sender;
                thisIcon.Visible = false;
                thisIcon.Dispose();
            };
            nIcon.ContextMenuStrip = new System.Windows.Forms.ContextMenuStrip();
            // Exit from the tray menu goes to windowCloseNotifyIcon, which also stops a running
            // service.
            nIcon.ContextMenuStrip.Items.Add("Exit", null, new EventHandler(windowCloseNotifyIcon));
            if (commandArguments.Length > 0)
            {
                for (int i = 0; i < commandArguments.Length; i += 1)
                {
                    // Any argument containing "startup" (for example "-startup") starts minimized,
                    // but only when runSchedulingAtStart is on. scheduler.startupRun is what
                    // handleStartupParams later checks to hide the window.
                    if ((commandArguments[i].Contains("startup")) && (appSettings.runSchedulingAtStart))
                    {
                        this.WindowState = System.Windows.WindowState.Minimized;
                        scheduler.startupRun = true;
                    }
                }
            }
        }
        /// <summary>
        /// Creating license.txt records acceptance. handleAppStatupPrompts and
        /// setFirstStartupParameters test whether it exists, and its creation time later delays the
        /// run-at-startup prompt by one day.
        /// </summary>
        public void acceptLicense(object sender, RoutedEventArgs e)
        {
            File.CreateText(exePath + "\\config\\license.txt");
            MaterialDesignThemes.Wpf.DialogHost.CloseDialogCommand.Execute(null, null);
        }
        /// <summary>
        /// Opens the task editor modally. The returned task is kept only when it has at least one
        /// trigger and one method, so cancelling or leaving either list empty discards it.
        /// </summary>
        public void addTask(object sender, RoutedEventArgs e)
        {
            var pw = new AddTask();
            pw.ShowDialog();
            TaskConfig returnedTask = pw.windowOut;
            if ((returnedTask.Triggers.Count > 0) && (returnedTask.Methods.Count > 0))
            {
                // Triggers are evaluated before the task joins userTasks. The grid then selects
                // the new task by its OrderID, and both the task and app configs are written
                // before the service is notified.
                scheduler.runAllTriggers(returnedTask,false,true);
                userTasks.Add(returnedTask);
                refreshUI(returnedTask.OrderID);
                utils.writeConfigs(userTasks, appSettings, false);
                utils.writeAppConfigs(exePath + "\\config\\", appSettings);
                utils.notifyService(appSettings);
            }
        }
        public void adjustLegacyTasks()
        {
            for (int i = 0; i < userTasks.Count; i += 1)
            {
                if (userTasks[i].ActivationDateTime == null)
                {
                    try
                    {
                        // Takes the text after the first " on " in LastModified, parses it, and
                        // keeps only its date part. Any parse failure falls through to today's
                        // date.
                        DateTime lastModified = DateTime.Parse(userTasks[i].LastModified.Substring(userTasks[i].LastModified.IndexOf(" on ") + 4, userTasks[i].LastModified.Length - (userTasks[i].LastModified.IndexOf(" on ") + 4)));
                        userTasks[i].ActivationDateTime = lastModified.Date.ToString();

                    }
                    catch (Exception)
                    {
                        userTasks[i].ActivationDateTime = DateTime.Today.ToString();
                    }
                }
                if (userTasks[i].ExpiryDateTime == null)
                {
                    userTasks[i].ExpiryDateTime = "";
                }
                if (userTasks[i].TriggerConditions == null)
                {
                    userTasks[i].TriggerConditions = "False";
                }
                if (userTasks[i].DeactivateOnError == null)
                {
                    userTasks[i].DeactivateOnError = "True";
                }
                // A missing OrderID (0) becomes the task's one-based position in the list, keeping
                // OrderIDs in the 1..Count range that moveUpTask and moveDownTask rely on.
                if(userTasks[i].OrderID == 0)
                {
                    userTasks[i].OrderID = i + 1;
                }
                for (int j = 0; j < userTasks[i].Triggers.Count; j += 1)
                {
                    // For "High frequency" time triggers, empty parameters 2, 3 and 4 get
                    // defaults: all seven weekdays, "0" and "24".
                    if ((userTasks[i].Triggers[j].Type == "On time") && (userTasks[i].Triggers[j].Parameters[0] == "High frequency"))
                    {
                        if (userTasks[i].Triggers[j].Parameters[2] == "")
                        {
                            userTasks[i].Triggers[j].Parameters[2] = "Monday,Tuesday,Wednesday,Thursday,Friday,Saturday,Sunday";
                        }
                        if (userTasks[i].Triggers[j].Parameters[3] == "")
                        {
                            userTasks[i].Triggers[j].Parameters[3] = "0";
                        }
                        if (userTasks[i].Triggers[j].Parameters[4] == "")
                        {
                            userTasks[i].Triggers[j].Parameters[4] = "24";
                        }
                    }
                }
                for (int j = 0; j < userTasks[i].Methods.Count; j += 1)
                {
                    if(userTasks[i].Methods[j].Name == null)
                    {
                        userTasks[i].Methods[j].Name = "";
                    }
                    if(userTasks[i].Methods[j].Type == "Download file with FTP")
                    {
                        // A "true" or "false" in parameter 4 marks the layout where parameter 0 is
                        // the full address. Once the method is rewritten, parameter 4 is blank, so
                        // a method is converted only once.
                        if(((userTasks[i].Methods[j].Parameters[4].ToLower() == "true") || (userTasks[i].Methods[j].Parameters[4].ToLower() == "false"))) {
                            if(userTasks[i].Methods[j].Parameters[0].Substring(0,6) == "ftp://")
                            {
                                string address = userTasks[i].Methods[j].Parameters[0].Substring(6, userTasks[i].Methods[j].Parameters[0].Length - 6);
                                string host = address.Substring(0, address.IndexOf('/'));
                                string src = address.Substring(address.IndexOf('/'));
                                string dst = userTasks[i].Methods[j].Parameters[3];
                                string userName = userTasks[i].Methods[j].Parameters[1];
                                string pwd = userTasks[i].Methods[j].Parameters[2];
                                string ssl = userTasks[i].Methods[j].Parameters[4];
                                string pgpPath = userTasks[i].Methods[j].Parameters[5];
                                // A connection is created only when none exists for this host; the
                                // lookup returns an object with a null Host when there is no
                                // match. A non-empty password is stored through utils.Protect, and
                                // an empty one leaves Pwd unset.
                                if(utils.getFTPConnection("FTP", host, userFTPAccounts).Host == null)
                                {
                                    var newAcc = new FTPConnection();
                                    newAcc.Type = "FTP";
                                    newAcc.Host = host;
                                    newAcc.Username = userName;
                                    if(pwd != "")
                                    {
                                        newAcc.Pwd = utils.Protect(pwd);
                                    }
                                    newAcc.SSL = ssl;
                                    userFTPAccounts.Add(newAcc);
                                }
                                // New layout: 0 host, 1 remote source, 2 local destination, 3 PGP
                                // path, with 4 and 5 cleared.
                                userTasks[i].Methods[j].Parameters[0] = host;
                                userTasks[i].Methods[j].Parameters[1] = src;
                                userTasks[i].Methods[j].Parameters[2] = dst;
                                userTasks[i].Methods[j].Parameters[3] = pgpPath;
                                userTasks[i].Methods[j].Parameters[4] = "";
                                userTasks[i].Methods[j].Parameters[5] = "";
                            }
                        }
                    }
                    if (userTasks[i].Methods[j].Type == "Upload file with FTP")
                    {
                        if (((userTasks[i].Methods[j].Parameters[5].ToLower() == "true") || (userTasks[i].Methods[j].Parameters[5].ToLower() == "false"))) {
                            if(userTasks[i].Methods[j].Parameters[1].Substring(0,6) == "ftp://")
                            {
                                string address = userTasks[i].Methods[j].Parameters[1].Substring(6, userTasks[i].Methods[j].Parameters[1].Length - 6);
                                string host = address.Substring(0, address.IndexOf('/'));
                                string dst = address.Substring(address.IndexOf('/'));
                                string src = userTasks[i].Methods[j].Parameters[0];
                                string userName = userTasks[i].Methods[j].Parameters[2];
                                string pwd = userTasks[i].Methods[j].Parameters[3];
                                string pgpPath = userTasks[i].Methods[j].Parameters[4];
                                string ssl = userTasks[i].Methods[j].Parameters[5];
                                
                                if(utils.getFTPConnection("FTP", host, userFTPAccounts).Host == null)
                                {
                                    var newAcc = new FTPConnection();
                                    newAcc.Type = "FTP";
                                    newAcc.Host = host;
                                    newAcc.Username = userName;
                                    if(pwd != "")
                                    {
                                        newAcc.Pwd = utils.Protect(pwd);
                                    }
                                    newAcc.SSL = ssl;
                                    userFTPAccounts.Add(newAcc);
                                }
                                // Same layout as downloads: host, local source, remote
                                // destination, PGP path, then two blanks.
                                userTasks[i].Methods[j].Parameters[0] = host;
                                userTasks[i].Methods[j].Parameters[1] = src;
                                userTasks[i].Methods[j].Parameters[2] = dst;
                                userTasks[i].Methods[j].Parameters[3] = pgpPath;
                                userTasks[i].Methods[j].Parameters[4] = "";
                                userTasks[i].Methods[j].Parameters[5] = "";
                            }
                        }
                    }
                    if (userTasks[i].Methods[j].Type == "Delete file with FTP")
                    {
                        // For deletes the flag is in parameter 5 and the address in parameter 0.
                        // Only the host and remote path are kept, and every other parameter is
                        // cleared.
                        if (((userTasks[i].Methods[j].Parameters[5].ToLower() == "true") || (userTasks[i].Methods[j].Parameters[5].ToLower() == "false"))) {
                            if(userTasks[i].Methods[j].Parameters[0].Substring(0,6) == "ftp://")
                            {
                                string address = userTasks[i].Methods[j].Parameters[0].Substring(6, userTasks[i].Methods[j].Parameters[0].Length - 6);
                                string host = address.Substring(0, address.IndexOf('/'));
                                string originalPath = address.Substring(address.IndexOf('/'));
                                string userName = userTasks[i].Methods[j].Parameters[1];
                                string pwd = userTasks[i].Methods[j].Parameters[2];
                                string ssl = userTasks[i].Methods[j].Parameters[5];
                                
                                if(utils.getFTPConnection("FTP", host, userFTPAccounts).Host == null)
                                {
                                    var newAcc = new FTPConnection();
                                    newAcc.Type = "FTP";
                                    newAcc.Host = host;
                                    newAcc.Username = userName;
                                    if(pwd != "")
                                    {
                                        newAcc.Pwd = utils.Protect(pwd);
                                    }
                                    newAcc.SSL = ssl;
                                    userFTPAccounts.Add(newAcc);
                                }
                                userTasks[i].Methods[j].Parameters[0] = host;
                                userTasks[i].Methods[j].Parameters[1] = originalPath;
                                userTasks[i].Methods[j].Parameters[2] = "";
                                userTasks[i].Methods[j].Parameters[3] = "";
                                userTasks[i].Methods[j].Parameters[4] = "";
                                userTasks[i].Methods[j].Parameters[5] = "";
                            }
                        }
                    }
                }
            }
            // Persists both the filled tasks and any FTP connections created above.
            utils.writeConfigs(userTasks, appSettings, false);
            utils.writeFTPConfigs(userFTPAccounts, appSettings);
        }
        /// <summary>
        /// Called with a null sender for the automatic check at startup and with a real sender for
        /// a manual check. A manual check always reports its result, while the automatic one stays
        /// quiet unless there is something new. Lines of the version file used here: 0 is the
        /// version, 1 the status, 2 the change list separated by semicolons, and 3 the installer
        /// version.
        /// </summary>
        private async void checkVersion(object sender, RoutedEventArgs e)
        {
            try
            {
                WebClient downloadClient = new WebClient();
                string url = "https://updates.example/version.txt";
                ServicePointManager.Expect100Continue = true;
                // Forces TLS 1.2 for this process's ServicePointManager connections before
                // downloading.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                // While minimized the check only fetches the file and returns, without comparing
                // versions or prompting.
                if (this.WindowState == System.Windows.WindowState.Minimized)
                {
                    downloadClient.DownloadString(url);
                    downloadClient.Dispose();
                    return;
                }
                double onlineVersion = 0;
                string onlineVersionPath = exePath + "\\config\\version.txt";
                // The previously downloaded file records which version was last offered, so the
                // same update is not offered again. It is read and deleted before the new copy is
                // saved in its place.
                if (File.Exists(onlineVersionPath))
                {
                    var lastRead = File.ReadAllLines(onlineVersionPath);
                    if (!installedVersion)
                    {
                        onlineVersion = Double.Parse(lastRead[0], System.Globalization.CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        if (lastRead.Count() > 3)
                        {
                            onlineVersion = Double.Parse(lastRead[3], System.Globalization.CultureInfo.InvariantCulture);
                        }
                    }
                    File.Delete(onlineVersionPath);
                }
                downloadClient.DownloadFile(url, onlineVersionPath);
                downloadClient.Dispose();
                var lines = File.ReadAllLines(onlineVersionPath);
                double newVersion = Double.Parse(lines[0], System.Globalization.CultureInfo.InvariantCulture);
                if (installedVersion)
                {
                    newVersion = Double.Parse(lines[3], System.Globalization.CultureInfo.InvariantCulture);
                }
                // The dialog shows when the online version is newer than the running one and
                // either differs from the one last offered with notifications enabled, or the
                // check was manual.
                if (((newVersion > appVersion) && (newVersion != onlineVersion) && !appSettings.dontNotifyUpdates) || ((newVersion > appVersion) && (sender != null)))
                {
                    System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        // For example, "Fix A;Add B" is shown as "Changes:" followed by the lines
                        // " - Fix A" and " - Add B".
                        var changes = lines[2].Split(';');
                        string displayChanges = "Changes: ";
                        for (int i = 0; i < changes.Length; i += 1)
                        {
                            displayChanges += Environment.NewLine + " - " + changes[i];
                        }
                        displayChanges += Environment.NewLine + Environment.NewLine + "Update CalvaRex now?";
                        MaterialDesignThemes.Wpf.DialogHost.Show(new DialogContent() { Header = "New version available (" + lines[0] + ")!", Subheader = displayChanges }, "updateHost");
                    }));
                }
                else
                {
                    if (sender != null)
                    {
                        System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
                        {
                            MaterialDesignThemes.Wpf.DialogHost.Show(new DialogContent() { Header = "Your CalvaRex is up to date!", Subheader = "If you noticed any bugs please send an email to contact@updates.example or write to our online community forum" }, "notificationHost");
                        }));
                    }
                }
                if (lines[1] != "live")
                {
                    System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        if (this.WindowState == System.Windows.WindowState.Minimized)
                        {
                            this.WindowState = System.Windows.WindowState.Normal;
                        }
                        MaterialDesignThemes.Wpf.DialogHost.Show(new DialogContent() { Header = "Free version expired", Subheader = "The beta run of CalvaRex has ended, please visit updates.example for updates. Thank you for using CalvaRex!." }, "notificationHost");
                        utils.setStartupInRegistry(false);
                        windowClose(null, new RoutedEventArgs());
                    }));
                }
            }
            catch (Exception ex)
            {
                // When the check fails, for example with no network, the same expiry path runs
                // only after a fixed cutoff date; before that date a failure is ignored.
                if (DateTime.Today > new DateTime(2029, 12, 31))
                {
                    if (this.WindowState == System.Windows.WindowState.Minimized)
                    {
                        this.WindowState = System.Windows.WindowState.Normal;
                    }
                    await MaterialDesignThemes.Wpf.DialogHost.Show(new DialogContent() { Header = "Free version expired", Subheader = "The beta run of CalvaRex has ended, please visit updates.example for updates. Thank you for using CalvaRex!." }, "notificationHost");
                    utils.setStartupInRegistry(false);
                    windowClose(null, new RoutedEventArgs());
                }
            }
        }
        /// <summary>
        /// Each selected task is cloned, its triggers are evaluated, and it is appended and
        /// selected. Configs are written after every clone, and the service is notified once at the
        /// end. Any exception ends the loop silently, leaving the clones made so far.
        /// </summary>
        private void cloneTask(object sender, RoutedEventArgs e)
        {
            try
            {
                var items = TaskList.SelectedItems.OfType<TaskConfig>().ToList();
                for (int i = 0; i < items.Count; i += 1)
                {
                    var thisTask = items[i];
                    var returnedTask = utils.cloneTask(thisTask, false);
                    scheduler.runAllTriggers(returnedTask, false, true);
                    userTasks.Add(returnedTask);
                    refreshUI(returnedTask.OrderID);
                    utils.writeConfigs(userTasks, appSettings, false);
                }
                utils.notifyService(appSettings);
            }
            catch (Exception ex)
            {
                // do nothing
            }
        }
        /// <summary>
        /// Declining the license ends the process immediately with exit code 1, without writing any
        /// config.
        /// </summary>
        public void declineLicense(object sender, RoutedEventArgs e)
        {
            System.Environment.Exit(1);
        }
        /// <summary>
        /// A double-click on the title bar acts like the maximize button.
        /// </summary>
        private void doubleClickBar(object sender, MouseButtonEventArgs e)
        {
            windowMaximize(null, null);
        }
        /// <summary>
        /// The handler is raised from a control inside a grid row, so the row is found by walking
        /// up the visual tree. The task's index in userTasks is found by ID, so the edited result
        /// replaces the correct entry.
        /// </summary>
        private void editTask(object sender, RoutedEventArgs e)
        {
            for (Visual visual = sender as Visual; visual != null; visual = VisualTreeHelper.GetParent(visual) as Visual)
            {
                if (visual is DataGridRow)
                {
                    var row = (DataGridRow)visual;
                    TaskConfig selectedTask = (TaskConfig)row.Item;
                    int id = ((TaskConfig)row.Item).ID;
                    for (int i = 0; i < userTasks.Count; i += 1)
                    {
                        if (userTasks[i].ID == id)
                        {
                            var pw = new AddTask();
                            pw.newTaskConfig = selectedTask;
                            // The string flags map to check boxes. Status "Inactive" unchecks
                            // activation and any other status checks it. ExecutionType and
                            // TriggerConditions check their boxes only for "True".
                            // DeactivateOnError is checked unless it is "False".
                            if(selectedTask.Name != "")
                            {
                                pw.taskName.Text = selectedTask.Name;
                            }
                            if (selectedTask.Status == "Inactive")
                            {
                                pw.taskActivation.IsChecked = false;
                            }
                            else
                            {
                                pw.taskActivation.IsChecked = true;
                            }
                            if (selectedTask.ExecutionType == "True")
                            {
                                pw.taskExecutionType.IsChecked = true;
                            }
                            else
                            {
                                pw.taskExecutionType.IsChecked = false;
                            }
                            if (selectedTask.TriggerConditions == null)
                            {
                                selectedTask.TriggerConditions = "False";
                            }
                            if (selectedTask.TriggerConditions == "True")
                            {
                                pw.triggerConditions.IsChecked = true;
                            }
                            else
                            {
                                pw.triggerConditions.IsChecked = false;
                            }
                            if (selectedTask.DeactivateOnError == "False")
                            {
                                pw.taskDeactivateOnError.IsChecked = false;
                            }
                            else
                            {
                                pw.taskDeactivateOnError.IsChecked = true;
                            }
                            // The expiry date and time are split into a date box and an invariant
                            // hh:mm:ss time box. An empty or unparseable value gives a blank date
                            // at 00:00:00.
                            if(selectedTask.ExpiryDateTime != "")
                            {
                                try
                                {
                                    DateTime expiryDateObj = DateTime.Parse(selectedTask.ExpiryDateTime);
                                    pw.taskExpiryDate.Text = expiryDateObj.Date.ToString();
                                    pw.taskExpiryTime.TextDate = expiryDateObj.TimeOfDay.ToString("hh\\:mm\\:ss", System.Globalization.CultureInfo.InvariantCulture);
                                }
                                catch (Exception)
                                {
                                    pw.taskExpiryDate.Text = "";
                                    pw.taskExpiryTime.TextDate = "00:00:00";
                                }
                            }
                            else
                            {
                                pw.taskExpiryDate.Text = "";
                                pw.taskExpiryTime.TextDate = "00:00:00";
                            }
                            if(selectedTask.ActivationDateTime != "")
                            {
                                try
                                {
                                    DateTime activateDateObj = DateTime.Parse(selectedTask.ActivationDateTime);
                                    pw.taskActivateDate.Text = activateDateObj.Date.ToString();
                                    pw.taskActivateTime.TextDate = activateDateObj.TimeOfDay.ToString("hh\\:mm\\:ss", System.Globalization.CultureInfo.InvariantCulture);
                                }
                                catch (Exception)
                                {
                                    pw.taskActivateDate.Text = "";
                                    pw.taskActivateTime.TextDate = "00:00:00";
                                }
                            }
                            else
                            {
                                // An empty activation value defaults to today at 00:00:00, whereas
                                // a parse failure blanks the date.
                                pw.taskActivateDate.Text = DateTime.Today.ToString();
                                pw.taskActivateTime.TextDate = "00:00:00";
                            }
                            pw.taskActionDelay.Text = selectedTask.DelayActionsAfterTriggerFire.ToString();

                            for (int j = 0; j < selectedTask.Methods.Count; j += 1)
                            {
                                CardElement cardElem = new CardElement();
                                // Numbers appear only when there are several methods; for example,
                                // three methods get titles " 1", " 2" and " 3". Card IDs "M0",
                                // "M1"… and "T0", "T1"… tie each card to its list index.
                                if (selectedTask.Methods.Count > 1)
                                {
                                    cardElem.cardNumberTitle = " " + (j + 1);
                                }
                                cardElem.cardHeaderElement = utils.getSimplifiedMethodType(selectedTask.Methods[j]);
                                cardElem.cardSubheaderElement = utils.getMethodDescription(selectedTask.Methods[j], "subheading");
                                cardElem.cardIconElement = utils.getIconMethods(selectedTask.Methods[j].Type);
                                cardElem.cardID = "M" + j.ToString();
                                if(selectedTask.Methods[j].Status == "Inactive")
                                {
                                    cardElem.cardStatus = "Disabled";
                                }
                                pw.addCard(pw.methodCardGrid, cardElem, j);
                            }

                            for (int j = 0; j < selectedTask.Triggers.Count; j += 1)
                            {
                                CardElement cardElem = new CardElement();
                                cardElem.cardHeaderElement = selectedTask.Triggers[j].Type;
                                cardElem.cardSubheaderElement = utils.getTriggerDescription(selectedTask.Triggers[j], "subheading");
                                cardElem.cardIconElement = utils.getIconTriggers(selectedTask.Triggers[j].Type);
                                cardElem.cardID = "T" + j.ToString();
                                pw.addCard(pw.triggerCardGrid, cardElem, j);
                            }

                            pw.addTaskButton.Content = "Update task";
                            pw.ShowDialog();
                            // The edit is kept only when the dialog returns at least one method;
                            // otherwise userTasks[i] is left as it was.
                            if(pw.windowOut.Methods.Count > 0)
                            {
                                userTasks[i] = pw.windowOut;
                                scheduler.runAllTriggers(userTasks[i], false, true);
                                refreshUI(userTasks[i].OrderID);
                                utils.writeConfigs(userTasks, appSettings, false);
                                utils.writeAppConfigs(exePath + "\\config\\", appSettings);
                                utils.notifyService(appSettings);
                            }
                            break;
                        }
                    }
                    break;
                }
            }
        }
        /// <summary>
        /// Builds the license text shown both in the first-run license dialog and in the About
        /// window.
        /// </summary>
        public string getLicenseText()
        {
            string licenseContent = "CALVAREX SOFTWARE LICENSE AGREEMENT" + Environment.NewLine
            + "" + Environment.NewLine
            + "IMPORTANT: READ THESE TERMS BEFORE USING THE CALVAREX SOFTWARE. " + Environment.NewLine
            + "" + Environment.NewLine
            + "These license terms are an agreement between you and the creator of the CalvaRex software." + Environment.NewLine
            + "" + Environment.NewLine
            + "The CalvaRex software (the \"Software\") is freeware. By launching and / or using the Software, you agree to be bound by the terms of this agreement. If you do not agree with the terms of this license you must remove the Software files from your storage devices and cease to use the product." + Environment.NewLine
            + "" + Environment.NewLine

            + "LICENSE TERMS." + Environment.NewLine
            + "" + Environment.NewLine
            + "Under the terms of this license you may:" + Environment.NewLine
            + "            1.1.Use the Software on any number of computers at any one time;" + Environment.NewLine
            + "            1.2.Distribute the Software freely on online services, bulletin boards, or other electronic media as long as the files are distributed in their entirety, keep intact all the notices that refer to this License and to the absence of any warranty. This software may not be distributed for a fee without the permission of the copyright holder;" + Environment.NewLine
            + "" + Environment.NewLine
            + "You shall not:" + Environment.NewLine
            + "            2.1.Use, copy, modify, transform or merge the Software except as provided in this agreement;" + Environment.NewLine
            + "            2.2.Modify, decompile, disassemble or otherwise reverse engineer the Software;" + Environment.NewLine
            + "            2.3.Sublicense, rent, lease, sell or assign any portion of the Software;" + Environment.NewLine
            + "            2.4.Transfer, provide or make available the Software to any other party except as provided for in section 1.2." + Environment.NewLine
            + "" + Environment.NewLine
            + "By agreeing to the license terms you also accept the Code Project Open License(CPOL) 1.02, detailed at https://www.codeproject.com/info/cpol10.aspx, as well the license terms of the other third-party Software components (listed at Help->About->Program component licenses)" + Environment.NewLine
            + "" + Environment.NewLine
            + "NO WARRANTY." + Environment.NewLine
            + "THE SOFTWARE PRODUCT AND ANY RELATED DOCUMENTATION IS PROVIDED \"AS IS\". NO WARRANTY OF ANY KIND IS EXPRESSED OR IMPLIED. YOU USE IT AT YOUR OWN RISK. THE CREATOR OF THE SOFTWARE WILL NOT BE LIABLE FOR DATA LOSS, DAMAGES (DIRECT OR INDIRECT), LOSS OF PROFITS OR ANY OTHER KIND OF LOSS WHILE USING OR MISUSING THIS SOFTWARE." + Environment.NewLine
            + "IF YOUR LOCAL LAW ALLOWS YOU TO RECOVER DAMAGES FROM THE CREATOR OF THE SOFTWARE EVEN THOUGH THIS AGREEMENT DOES NOT, YOU CAN RECOVER UP TO $0.01 USD. YOU CANNOT RECOVER ANY OTHER DAMAGES, INCLUDING CONSEQUENTIAL, LOST PROFITS, SPECIAL, INDIRECT OR INCIDENTAL DAMAGES.";
            return licenseContent;
        }
        /// <summary>
        /// Persists userTasks after an edit made directly in the grid.
        /// </summary>
        public void gridEditConfigWrite(object sender, EventArgs e)
        {
            utils.writeConfigs(userTasks, appSettings, false);
        }
        /// <summary>
        /// Runs on Loaded, before the prompts. startProcess is called first, so scheduling starts
        /// even when the window is hidden right afterwards for a "startup" launch.
        /// </summary>
        public void handleStartupParams(object sender, EventArgs e)
        {
            if (appSettings.runSchedulingAtStart)
            {
                startProcess(null, new RoutedEventArgs());
            }
            if (scheduler.startupRun)
            {
                this.WindowState = System.Windows.WindowState.Minimized;
                this.Hide();
            }
        }
        /// <summary>
        /// The account-management windows are modal. The service is notified after each one closes,
        /// whether or not anything changed.
        /// </summary>
        public void manageEmail(object sender, RoutedEventArgs e)
        {
            var pw = new ManageEmailAccounts();
            pw.ShowDialog();
            utils.notifyService(appSettings);
        }
        public void manageVariables(object sender, RoutedEventArgs e)
        {
            var pw = new ManageDynamicVariables();
            pw.ShowDialog();
            utils.notifyService(appSettings);
        }
        public void manageODBC(object sender, RoutedEventArgs e)
        {
            var pw = new ManageODBCConnections();
            pw.ShowDialog();
            utils.notifyService(appSettings);
        }
        public void manageFTP(object sender, RoutedEventArgs e)
        {
            var pw = new ManageFTPConnections();
            pw.ShowDialog();
            utils.notifyService(appSettings);
        }
        /// <summary>
        /// Prefills the Settings window from appSettings. The "notify updates" box is the inverse
        /// of dontNotifyUpdates. The window's output then replaces appSettings entirely.
        /// </summary>
        public async void manageSettings(object sender, RoutedEventArgs e)
        {
            var prevRunAsService = appSettings.runAsService;
            var pw = new Settings();
            var prevSettingsPath = appSettings.configsPath;
            pw.configPath.Text = appSettings.configsPath;
            if (appSettings.runAtStartup)
            {
                pw.startupRun.IsChecked = true;
            }
            else
            {
                pw.startupRun.IsChecked = false;
            }
            if (appSettings.runSchedulingAtStart)
            {
                pw.startupScheduling.IsChecked = true;
            }
            else
            {
                pw.startupScheduling.IsChecked = false;
            }
            if (appSettings.darkTheme)
            {
                pw.darkTheme.IsChecked = true;
            }
            else
            {
                pw.darkTheme.IsChecked = false;
            }
            if (appSettings.dontNotifyUpdates)
            {
                pw.notifyUpdates.IsChecked = false;
            }
            else
            {
                pw.notifyUpdates.IsChecked = true;
            }
            if (appSettings.runAsService)
            {
                pw.serviceRun.IsChecked = true;
            }
            else
            {
                pw.serviceRun.IsChecked = false;
            }
            if(utils.checkIfServiceInstalled())
            {
                pw.serviceStatus.Content = "Installed";
            } else
            {
                pw.serviceStatus.Content = "Not installed";
            }
            pw.ShowDialog();
            appSettings = pw.windowOut;
            // When the service choice changes while scheduling is running, scheduling is stopped
            // and startProcess is called again. Because schedulerRunning is now false, that call
            // starts scheduling in the newly chosen mode. Switching to the service restarts only
            // when the service is installed; switching away stops a running service first.
            if(appSettings.runAsService != prevRunAsService)
            {
                if(appSettings.runAsService == true)
                {
                    if(utils.checkIfServiceInstalled())
                    {
                        if(scheduler.schedulerRunning)
                        {
                            scheduler.stopScheduler();
                            startStopProcess.Content = "Start scheduling";
                            // Green with the "Start scheduling" label is the idle look;
                            // startProcess uses IndianRed with "Stop scheduling" for the running
                            // look.
                            startStopProcess.Background = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#4CAF50"));
                            startStopProcess.BorderBrush = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#4CAF50"));
                            startProcess(null, null);
                        }
                    }
                }
                else
                {
                    if(utils.isServiceRunning())
                    {
                        utils.stopService();
                    }
                    if(scheduler.schedulerRunning)
                    {
                        scheduler.stopScheduler();
                        startStopProcess.Content = "Start scheduling";
                        startStopProcess.Background = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#4CAF50"));
                        startStopProcess.BorderBrush = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#4CAF50"));
                        startProcess(null, null);
                    }
                }
            }
            utils.writeAppConfigs(exePath + "\\config\\", appSettings);
            // Tasks are not reloaded from a new config folder while running; the user is only told
            // to restart.
            if (prevSettingsPath != appSettings.configsPath)
            {
                await MaterialDesignThemes.Wpf.DialogHost.Show(new DialogContent() { Header = "CalvaRex restart required", Subheader = "Please restart the app to reload tasks from the new config folder." }, "notificationHost");
            }
            
        }
        /// <summary>
        /// Needs at least two selected tasks. The merged task is added as a new entry, and the
        /// originals are kept.
        /// </summary>
        private void mergeTasks(object sender, RoutedEventArgs e)
        {
            try
            {
                var items = TaskList.SelectedItems.OfType<TaskConfig>().ToList();
                if (items.Count > 1)
                {
                    var mergedTask = utils.mergeTasks(items, false);
                    scheduler.runAllTriggers(mergedTask, false, true);
                    userTasks.Add(mergedTask);
                    refreshUI(mergedTask.OrderID);
                    utils.writeConfigs(userTasks, appSettings, false);
                    utils.notifyService(appSettings);
                }
            }
            catch (Exception ex)
            {
                // do nothing
            }
        }
        /// <summary>
        /// Swaps the row's OrderID with the next one, using -1 as a temporary marker so the two
        /// tasks can be told apart during the swap. For example, with five tasks and row 3: task 3
        /// becomes -1, task 4 becomes 3, the -1 task becomes 4, and row 4 is selected. This relies
        /// on OrderIDs being unique and running from 1 to Count.
        /// </summary>
        private void moveDownTask(object sender, RoutedEventArgs e)
        {
            for (Visual visual = sender as Visual; visual != null; visual = VisualTreeHelper.GetParent(visual) as Visual)
            {
                if (visual is DataGridRow)
                {
                    var row = (DataGridRow)visual;
                    int currentOrderId = ((TaskConfig)row.Item).OrderID;
                    // The last position (OrderID equal to Count) cannot move further down.
                    if (currentOrderId >= userTasks.Count)
                    {
                        break;
                    }
                    for(int i = 0; i < userTasks.Count; i += 1)
                    {
                        if(userTasks[i].OrderID == currentOrderId)
                        {
                            userTasks[i].OrderID = -1;
                            break;
                        }
                    }
                    for (int i = 0; i < userTasks.Count; i += 1)
                    {
                        if(userTasks[i].OrderID == currentOrderId + 1)
                        {
                            userTasks[i].OrderID = currentOrderId;
                            break;
                        }
                    }
                    for(int i = 0; i < userTasks.Count; i += 1)
                    {
                        if(userTasks[i].OrderID == -1)
                        {
                            userTasks[i].OrderID = currentOrderId + 1;
                            break;
                        }
                    }
                    
                    refreshUI(currentOrderId + 1);
                    utils.writeConfigs(userTasks, appSettings, false);
                    break;
                }
            }
        }
        /// <summary>
        /// Mirror of moveDownTask: swaps with OrderID − 1 through the -1 marker, and the top row
        /// (1) stays put.
        /// </summary>
        private void moveUpTask(object sender, RoutedEventArgs e)
        {
            for (Visual visual = sender as Visual; visual != null; visual = VisualTreeHelper.GetParent(visual) as Visual)
            {
                if (visual is DataGridRow)
                {
                    var row = (DataGridRow)visual;
                    int currentOrderId = ((TaskConfig)row.Item).OrderID;
                    if (currentOrderId <= 1)
                    {
                        break;
                    }
                    for(int i = 0; i < userTasks.Count; i += 1)
                    {
                        if(userTasks[i].OrderID == currentOrderId)
                        {
                            userTasks[i].OrderID = -1;
                            break;
                        }
                    }
                    for (int i = 0; i < userTasks.Count; i += 1)
                    {
                        if(userTasks[i].OrderID == currentOrderId - 1)
                        {
                            userTasks[i].OrderID = currentOrderId;
                            break;
                        }
                    }
                    for(int i = 0; i < userTasks.Count; i += 1)
                    {
                        if(userTasks[i].OrderID == -1)
                        {
                            userTasks[i].OrderID = currentOrderId - 1;
                            break;
                        }
                    }
                    
                    refreshUI(currentOrderId - 1);
                    utils.writeConfigs(userTasks, appSettings, false);
                    break;
                }
            }
        }
        /// <summary>
        /// Toggles activation. An Active task, or an errored task with DeactivateOnError "False",
        /// becomes Inactive and shows "-" as its next run. Anything else (Inactive, or an errored
        /// task that deactivates) becomes Active, with trigger NextRun values cleared and triggers
        /// evaluated again. The status message is reset in both cases.
        /// </summary>
        private void resetTask(object sender, RoutedEventArgs e)
        {
            for (Visual visual = sender as Visual; visual != null; visual = VisualTreeHelper.GetParent(visual) as Visual)
            {
                if (visual is DataGridRow)
                {
                    var row = (DataGridRow)visual;
                    int id = ((TaskConfig)row.Item).ID;
                    for (int i = 0; i < userTasks.Count; i += 1)
                    {
                        if (userTasks[i].ID == id)
                        {
                            if (userTasks[i].Status == "Active" || (userTasks[i].Status == "Error" && userTasks[i].DeactivateOnError == "False"))
                            {
                                userTasks[i].Status = "Inactive";
                                userTasks[i].NextRun = "-";
                            }
                            else
                            {
                                userTasks[i].Status = "Active";
                                for (int j = 0; j < userTasks[i].Triggers.Count; j++)
                                {
                                    userTasks[i].Triggers[j].NextRun = null;
                                }
                                scheduler.runAllTriggers(userTasks[i], false, true);
                            }
                            userTasks[i].StatusMessage = "-";
                            break;
                        }
                    }
                    utils.writeConfigs(userTasks, appSettings, false);
                    utils.notifyService(appSettings);
                    break;
                }
            }
        }
        /// <summary>
        /// Puts the grid's third selected cell into edit mode so the user can type in place.
        /// </summary>
        private void renameTask(object sender, RoutedEventArgs e)
        {
            TaskList.CurrentCell = TaskList.SelectedCells[2];
            TaskList.BeginEdit();
        }
        /// <summary>
        /// The row item here is a Method from a task's detail grid. While the method runs on the
        /// thread pool its status shows "In execution"; the saved status is restored afterwards and
        /// the configs are written.
        /// </summary>
        private async void runSelectedMethod(object sender, RoutedEventArgs e)
        {
            for (Visual visual = sender as Visual; visual != null; visual = VisualTreeHelper.GetParent(visual) as Visual)
            {
                if (visual is DataGridRow)
                {
                    var row = (DataGridRow)visual;
                    Method selectedMethod = (Method)row.Item;
                    string originalMethodStatus = (string)selectedMethod.Status.Clone();
                    selectedMethod.Status = "In execution";
                    await Task.Run(() =>
                    {
                        return scheduler.runMethodAsync(selectedMethod);
                    }
                    );
                    selectedMethod.Status = originalMethodStatus;
                    utils.writeConfigs(userTasks, appSettings, false);
                    break;
                }
            }
        }
        /// <summary>
        /// Marks the task's next-run column "In execution" and runs the whole task on the thread
        /// pool, passing true as the second argument.
        /// </summary>
        private async void runSelectedTask(object sender, RoutedEventArgs e)
        {
            for (Visual visual = sender as Visual; visual != null; visual = VisualTreeHelper.GetParent(visual) as Visual)
            {
                if (visual is DataGridRow)
                {
                    var row = (DataGridRow)visual;
                    TaskConfig selectedTask = (TaskConfig)row.Item;
                    selectedTask.NextRun = "In execution";
                    await Task.Run(() =>
                    {
                        return scheduler.runTaskAsync(selectedTask, true);
                    }
                    );
                    break;
                }
            }
        }
        /// <summary>
        /// The deletion goes ahead only after the confirmation dialog sets uiResponse. Every task
        /// after the deleted one moves up by one position to keep the OrderIDs contiguous. For
        /// example, deleting 2 of 4 turns 3 into 2 and 4 into 3.
        /// </summary>
        async private void removeTask(object sender, RoutedEventArgs e)
        {
            var vis = sender as Visual;
            while (vis != null)
            {
                if (vis is DataGridRow)
                {
                    await MaterialDesignThemes.Wpf.DialogHost.Show(new DialogContent() { Header = "Delete selected task?" }, "mainWindowHost");
                    if (uiResponse != true)
                    {
                        break;
                    }
                    else
                    {
                        uiResponse = false;
                    }
                    var row = (DataGridRow)vis;
                    int id = ((TaskConfig)row.Item).ID;
                    int orderID = ((TaskConfig)row.Item).OrderID;
                    for (int i = 0; i < userTasks.Count; i += 1)
                    {
                        if(userTasks[i].OrderID > orderID)
                        {
                            userTasks[i].OrderID = userTasks[i].OrderID - 1;
                        }
                    }
                    for (int i = 0; i < userTasks.Count; i += 1)
                    {
                        if (userTasks[i].ID == id)
                        {
                            userTasks.Remove(userTasks[i]);
                            break;
                        }
                    }
                    refreshUI();
                    utils.writeConfigs(userTasks, appSettings, false);
                    utils.notifyService(appSettings);
                    break;
                }
                vis = VisualTreeHelper.GetParent(vis) as Visual;
            }
        }
        /// <summary>
        /// The selected items are the same TaskConfig objects held in userTasks, so each later
        /// item's OrderID already reflects earlier renumbering. For example, deleting 2 and 3 of 4:
        /// removing 2 turns 3 into 2 and 4 into 3; the second item now reads 2, so 3 becomes 2 and
        /// the result is 1, 2.
        /// </summary>
        private async void removeTasks(object sender, RoutedEventArgs e)
        {
            try
            {
                var items = TaskList.SelectedItems.OfType<TaskConfig>().ToList();
                if (items.Count > 0)
                {
                    await MaterialDesignThemes.Wpf.DialogHost.Show(new DialogContent() { Header = "Delete selected task(s)?" }, "mainWindowHost");
                    if (uiResponse == true)
                    {
                        uiResponse = false;
                        for (int j = 0; j < items.Count; j += 1)
                        {
                            int id = items[j].ID;
                            int orderID = items[j].OrderID;
                            for (int i = 0; i < userTasks.Count; i += 1)
                            {
                                if (userTasks[i].OrderID > orderID)
                                {
                                    userTasks[i].OrderID = userTasks[i].OrderID - 1;
                                }
                            }
                            for (int i = 0; i < userTasks.Count; i += 1)
                            {
                                if (userTasks[i].ID == id)
                                {
                                    userTasks.Remove(userTasks[i]);
                                    break;
                                }
                            }
                        }
                        refreshUI();
                        utils.writeConfigs(userTasks, appSettings, false);
                        utils.notifyService(appSettings);
                    }
                }
            }
            catch (Exception ex)
            {
                // do nothing
            }
        }
        /// <summary>
        /// Queued on the dispatcher, so it can be called from any thread. An orderID of 0 means no
        /// selection, since real OrderIDs start at 1; a non-zero value selects that task and
        /// scrolls it into view. Next-run times are recomputed at the end of every refresh.
        /// </summary>
        public void refreshUI(int orderID = 0)
        {
            this.Dispatcher.BeginInvoke((Action)(() =>
            {
                TaskList.ItemsSource = userTasks;
                try
                {
                    // Sorting the view by OrderID keeps the grid in the user's order, independent
                    // of list position. Errors from adding the sort are ignored.
                    TaskList.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription("OrderID", ListSortDirection.Ascending));
                }
                catch(Exception ex)
                {
                    // do nothing
                }
                if(orderID != 0)
                {
                    for (int i = 0; i < TaskList.Items.Count; i += 1)
                    {
                        if(((TaskConfig)TaskList.Items[i]).OrderID == orderID)
                        {
                            var toSel = TaskList.Items[i];
                            TaskList.SelectedIndex = i;
                            TaskList.ScrollIntoView(toSel);
                            break;
                        }
                    }
                }
                scheduler.setTaskNextRunTimes();
            }));
        }
        /// <summary>
        /// Reactivates a method from the detail grid. Items.Refresh rebuilds the rows, so the
        /// selected task's details are made visible again before the configs are saved.
        /// </summary>
        private void resetSelectedMethod(object sender, RoutedEventArgs e)
        {
            for (Visual visual = sender as Visual; visual != null; visual = VisualTreeHelper.GetParent(visual) as Visual)
            {
                if (visual is DataGridRow)
                {
                    var row = (DataGridRow)visual;
                    Method selectedMethod = (Method)row.Item;
                    selectedMethod.Status = "Active";
                    TaskList.Items.Refresh();
                    TaskList.SetDetailsVisibilityForItem(TaskList.SelectedItem, Visibility.Visible);
                    utils.writeConfigs(userTasks, appSettings, false);
                    break;
                }
            }
        }
        /// <summary>
        /// Fills the About window with the license text and the version in invariant format, for
        /// example "Version 2.15 (64bit)".
        /// </summary>
        public void showAbout(object sender, RoutedEventArgs e)
        {
            var pw = new About();
            pw.licenseText.Text = getLicenseText();
            if (Environment.Is64BitProcess)
            {
                pw.appVersionText.Content = "Version " + appVersion.ToString(System.Globalization.CultureInfo.InvariantCulture) + " (64bit)";
            }
            else
            {
                pw.appVersionText.Content = "Version " + appVersion.ToString(System.Globalization.CultureInfo.InvariantCulture) + " (32bit)";
            }
            pw.ShowDialog();
        }
        /// <summary>
        /// Opens the page with the system's default handler; failures, such as no registered
        /// browser, are ignored.
        /// </summary>
        public void showHelp(object sender, RoutedEventArgs e)
        {
            try
            {
                System.Diagnostics.Process.Start("https://updates.example/how-to.html");
            }
            catch (Exception ex)
            {
                // do nothing
            }
        }
        /// <summary>
        /// Same as showHelp, for the donation page.
        /// </summary>
        public void showDonate(object sender, RoutedEventArgs e)
        {
            try
            {
                System.Diagnostics.Process.Start("https://updates.example/donate.html");
            }
            catch (Exception ex)
            {
                // do nothing
            }
        }

        /// <summary>
        /// Without license.txt only the license dialog is shown. Otherwise the run-at-startup
        /// question is asked once: only when startup.txt is missing, update notifications are on,
        /// and the license was accepted at least a day earlier. startup.txt is created before the
        /// dialog opens, so the question is not repeated.
        /// </summary>
        public async void handleAppStatupPrompts(object sender, EventArgs e)
        {
            if (!File.Exists(exePath + "\\config\\license.txt"))
            {
                await MaterialDesignThemes.Wpf.DialogHost.Show(new DialogContent() { Header = getLicenseText() }, "licenseHost");
            }
            else
            {
                if (!File.Exists(exePath + "\\config\\startup.txt") && !appSettings.dontNotifyUpdates)
                {
                    bool suggestStartupRun = false;

                    if (File.Exists(exePath + "\\config\\license.txt"))
                    {
                        if ((DateTime.Now - File.GetCreationTime(exePath + "\\config\\license.txt")).TotalDays >= 1)
                        {
                            suggestStartupRun = true;
                        }
                    }
                    if (suggestStartupRun)
                    {
                        var dia = new DialogContent();
                        dia.Header = "CalvaRex at Windows startup";
                        dia.Subheader = "Many thanks for using CalvaRex!" + Environment.NewLine + Environment.NewLine + "Would you like to set the app to run at Windows startup?";
                        File.CreateText(exePath + "\\config\\startup.txt");
                        await MaterialDesignThemes.Wpf.DialogHost.Show(dia, "startupHost");
                    }
                }
            }
            // Every path ends with the automatic version check (null sender), which stays quiet
            // unless there is something new.
            System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                checkVersion(null, null);
            }));
        }
        /// <summary>
        /// Runs only while the license is not yet accepted, which means before the first real use.
        /// It makes the shipped configs point at this installation. The EXEPATH\ placeholder
        /// becomes exePath, which ends with a separator; for example, EXEPATH\data\in.csv becomes
        /// &lt;exePath&gt;data\in.csv.
        /// </summary>
        private void setFirstStartupParameters()
        {
            if (!File.Exists(exePath + "\\config\\license.txt"))
            {
                // convert possible relative paths for parameters for robustness
                try
                {
                    for (int j = 0; j < userTasks.Count; j += 1)
                    {
                        for (int i = 0; i < userTasks[j].Methods.Count; i += 1)
                        {
                            for (int k = 0; k < userTasks[j].Methods[i].Parameters.Count; k += 1)
                            {
                                userTasks[j].Methods[i].Parameters[k] = userTasks[j].Methods[i].Parameters[k].Replace("EXEPATH\\", exePath);
                            }
                        }
                        for (int i = 0; i < userTasks[j].Triggers.Count; i += 1)
                        {
                            for (int k = 0; k < userTasks[j].Triggers[i].Parameters.Count; k += 1)
                            {
                                userTasks[j].Triggers[i].Parameters[k] = userTasks[j].Triggers[i].Parameters[k].Replace("EXEPATH\\", exePath);
                                // Trigger parameters containing '/' are treated as day/month/year
                                // dates and rewritten in the machine's short date pattern. A value
                                // that doesn't match throws and ends the conversion, and files
                                // already written stay written.
                                if (userTasks[j].Triggers[i].Parameters[k].Contains('/') == true)
                                {
                                    DateTime dtParsed = DateTime.ParseExact(userTasks[j].Triggers[i].Parameters[k], "dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture);
                                    userTasks[j].Triggers[i].Parameters[k] = dtParsed.ToShortDateString();
                                }
                            }
                        }
                        // Shipped tasks start with no last run.
                        userTasks[j].LastRun = "-";
                    }
                    utils.writeConfigs(userTasks, appSettings, false);
                    for (int j = 0; j < userODBCAccounts.Count; j += 1)
                    {
                        userODBCAccounts[j].ConnectionString = userODBCAccounts[j].ConnectionString.Replace("EXEPATH\\", exePath);
                    }
                    utils.writeODBCConfigs(userODBCAccounts, appSettings);
                    for (int j = 0; j < userDynamicVariables.Count; j += 1)
                    {
                        for (int i = 0; i < userDynamicVariables[j].Parameters.Count; i += 1)
                        {
                            userDynamicVariables[j].Parameters[i] = userDynamicVariables[j].Parameters[i].Replace("EXEPATH\\", exePath);
                        }
                    }
                    utils.writeDynamicVariableConfigs(userDynamicVariables, appSettings);
                }
                catch (Exception ex)
                {
                    // do nothing
                }
            }
        }
        /// <summary>
        /// Wired to the dialog's confirm button. The dialog closes first, and the flag is set so
        /// the code awaiting DialogHost.Show sees true once it resumes.
        /// </summary>
        private void setUIResponse(object sender, RoutedEventArgs e)
        {
            MaterialDesignThemes.Wpf.DialogHost.CloseDialogCommand.Execute(null, null);
            uiResponse = true;
        }
        /// <summary>
        /// Records a run result on the task with the given ID, stamping LastRun with the current
        /// local time.
        /// </summary>
        private void setTaskResult(int id, MethodResult result)
        {
            for (int i = 0; i < userTasks.Count; i += 1)
            {
                if (userTasks[i].ID == id)
                {
                    userTasks[i].Status = result.Status;
                    userTasks[i].StatusMessage = result.ErrorMessage;
                    userTasks[i].LastRun = DateTime.Now.ToString();
                    break;
                }
            }
        }
        /// <summary>
        /// Toggles the detail section of the row that contains the clicked control.
        /// </summary>
        private void showHideDetails(object sender, RoutedEventArgs e)
        {
            for (Visual visual = sender as Visual; visual != null; visual = VisualTreeHelper.GetParent(visual) as Visual)
            {
                if (visual is DataGridRow)
                {
                    var row = (DataGridRow)visual;
                    if (row.DetailsVisibility == Visibility.Collapsed)
                    {
                        row.DetailsVisibility = System.Windows.Visibility.Visible;
                    }
                    else
                    {
                        row.DetailsVisibility = System.Windows.Visibility.Collapsed;
                    }
                    break;
                }
            }
        }
        /// <summary>
        /// The wording follows both the mode ("service" when runAsService is set) and the current
        /// state ("Start" or "Stop"). Only a confirmation passes on to startProcess.
        /// </summary>
        public async void startProcessDialog(object sender, RoutedEventArgs e)
        {
            var dia = new DialogContent();
            string schedulerType = "scheduler";
            if(appSettings.runAsService)
            {
                schedulerType = "service";
            }
            if (scheduler.schedulerRunning == false)
            {
                dia.Header = "Start "+ schedulerType + "?";
            }
            else
            {
                dia.Header = "Stop "+ schedulerType + "?";
            }
            if (schedulerType == "service")
            {
                dia.Subheader = "Admin rights are needed to do this";
            }
            await MaterialDesignThemes.Wpf.DialogHost.Show(dia, "mainWindowHost");
            if (uiResponse == true)
            {
                uiResponse = false;
                startProcess(null, null);
            }
        }
        /// <summary>
        /// Toggles scheduling based on schedulerRunning and closes any open dialog first. It is
        /// called directly at startup and from settings changes as well as from the confirmation
        /// dialog.
        /// </summary>
        public async void startProcess(object sender, RoutedEventArgs e)
        {
            MaterialDesignThemes.Wpf.DialogHost.CloseDialogCommand.Execute(null, null);
            if(scheduler.schedulerRunning == false)
            {
                bool actionSuccess = false;
                if (appSettings.runAsService == false) //simple run
                {
                    scheduler.startScheduler();
                    actionSuccess = true;
                }
                else  //run as service
                {
                    // In service mode the service is started only if it isn't already running,
                    // using the config folder and the scheduler. On success the config monitor is
                    // started and schedulerRunning is set, so the UI treats scheduling as running
                    // even though the service does the work.
                    if(utils.checkIfServiceInstalled())
                    {
                        var serviceStarted = true;
                        if(utils.isServiceRunning() == false)
                        {
                            serviceStarted = utils.startService(exePath + "\\config\\", scheduler);
                        }
                        else
                        {
                            serviceStarted = true;
                        }
                        if(serviceStarted)
                        {
                            startConfigMonitor();
                            scheduler.schedulerRunning = true;
                            actionSuccess = true;
                        }
                    }
                }
                if (actionSuccess == true)
                {
                    startStopProcess.Content = "Stop scheduling";
                    startStopProcess.Background = new SolidColorBrush(System.Windows.Media.Colors.IndianRed);
                    startStopProcess.BorderBrush = new SolidColorBrush(System.Windows.Media.Colors.IndianRed);
                }
                // The failure message appears only in service mode; in-process start is always
                // counted as successful.
                if(appSettings.runAsService && (actionSuccess == false))
                {
                    try
                    {
                        await MaterialDesignThemes.Wpf.DialogHost.Show(new DialogContent() { Header = "Unable to start CalvaRex service", Subheader = "You likely need to start the application with admin rights to run scheduling as service." }, "notificationHost");
                    }
                    catch(Exception ex)
                    {
                        // do nothing
                    }
                }
            }
            else
            {
                bool actionSuccess = false;
                if(appSettings.runAsService == false) // simple run
                {
                    scheduler.stopScheduler();
                    actionSuccess = true;
                }
                else  // run as service
                {
                    // Stopping the service reports whether it succeeded, and the button returns to
                    // "Start scheduling" only then.
                    actionSuccess = utils.stopService();
                } 
                if (actionSuccess == true)
                {
                    scheduler.schedulerRunning = false;
                    startStopProcess.Content = "Start scheduling";
                    startStopProcess.Background = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#4CAF50"));
                    startStopProcess.BorderBrush = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#4CAF50"));
                }
            }
        }
        /// <summary>
        /// Registers run-at-startup, saves the choice, and closes the prompt. Errors leave the
        /// prompt open.
        /// </summary>
        private void setWinStartup(object sender, RoutedEventArgs e)
        {
            try
            {
                utils.setStartupInRegistry(true);
                appSettings.runAtStartup = true;
                utils.writeAppConfigs(exePath + "\\config\\", appSettings);
                MaterialDesignThemes.Wpf.DialogHost.CloseDialogCommand.Execute(null, null);
            } 
            catch(Exception ex)
            {
                // do nothing
            }
        }
        public async void startConfigMonitor()
        {
            // One monitor loop serves every start of the service scheduling; it idles while
            // scheduling is stopped.
            if (configMonitorStarted)
            {
                return;
            }
            configMonitorStarted = true;
            // updateUIService never returns, so this await never completes and the async method
            // stays suspended.
            await Task.Run(() =>
            {
                return updateUIService();
            });
        }
        /// <summary>
        /// Polls once a second on a thread-pool thread. A configsPath containing "(same as" means
        /// the default config folder beside the exe.
        /// </summary>
        private async Task<int> updateUIService()
        {
            while(true)
            {
                if (appSettings.configsPath.Contains("(same as") == false)
                {
                    configsPath = appSettings.configsPath;
                }
                else
                {
                    configsPath = System.AppDomain.CurrentDomain.BaseDirectory + "\\config\\";
                }
                if (File.Exists(configsPath + "configService.xml"))
                {
                    // If the write time cannot be read, this placeholder fails the comparison
                    // below, so nothing is imported on that pass.
                    DateTime lastModified = new DateTime(1900, 12, 31);
                    try
                    {
                        lastModified = File.GetLastWriteTime(configsPath + "configService.xml");
                    }
                    catch (Exception ex)
                    {
                        // do nothing
                    }
                    if (lastModified > lastModifiedConfigs)
                    {
                        // lastModifiedConfigs advances only while scheduling runs, so a change
                        // written while stopped is still imported after the next start.
                        if(scheduler.schedulerRunning)
                        {
                            lastModifiedConfigs = lastModified;
                            var temporaryTaskList = utils.readConfigs(appSettings, true);
                            // The task list and its items belong to the UI thread, so they are updated there.
                            this.Dispatcher.Invoke((Action)(() =>
                            {
                                for (int i = 0; i < temporaryTaskList.Count; i += 1)
                                {
                                    for (int j = 0; j < userTasks.Count; j += 1)
                                    {
                                        if (userTasks[j].ID == temporaryTaskList[i].ID)
                                        {
                                            // Tasks that are Inactive here keep their state, so a
                                            // service write does not override a deactivation made
                                            // in the UI. Other matched tasks take their status,
                                            // message, last run and next run from the service's
                                            // copy.
                                            if (userTasks[j].Status == "Inactive")
                                            {
                                                break;
                                            }
                                            userTasks[j].Status = temporaryTaskList[i].Status;
                                            userTasks[j].StatusMessage = temporaryTaskList[i].StatusMessage;
                                            userTasks[j].LastRun = temporaryTaskList[i].LastRun;
                                            userTasks[j].NextRun = temporaryTaskList[i].NextRun;
                                            break;
                                        }
                                    }
                                }
                            }));
                        }
                    }
                }
                Thread.Sleep(1000);
            }
        }
        /// <summary>
        /// The progress dialog is not awaited, so it stays open during the download. The window
        /// then closes through windowClose, which ends the process so the batch file or msi can
        /// replace the files.
        /// </summary>
        private async void updateVersionButton(object sender, RoutedEventArgs e)
        {
            MaterialDesignThemes.Wpf.DialogHost.CloseDialogCommand.Execute(null, null);
            MaterialDesignThemes.Wpf.DialogHost.Show(new DialogContent(), "progressHost");
            await Task.Run(() =>
            {
                return updateVersion();
            });
            windowClose(null, new RoutedEventArgs());
        }
        /// <summary>
        /// Downloads into a freshly emptied folder: "update" beside the exe for portable copies, or
        /// a calvarex folder under the temp path for installed ones. The file chosen depends on the
        /// process bitness and the install kind.
        /// </summary>
        private async Task updateVersion()
        {
            try
            {
                var tempPath = exePath + "\\update\\";
                if (installedVersion)
                {
                     tempPath = Path.GetTempPath() + "\\calvarex\\";
                }
                if (Directory.Exists(tempPath))
                {
                    utils.deleteDirectory(tempPath);
                }
                Directory.CreateDirectory(tempPath);
                string url = "";
                if(Environment.Is64BitProcess == false)
                {
                    if(!installedVersion)
                    {
                        url = "https://updates.example/release/CalvaRex.zip";
                    }
                    else
                    {
                        url = "https://updates.example/release/CalvaRex_x86.msi";
                    }
                }
                else
                {
                    if(!installedVersion)
                    {
                        url = "https://updates.example/release/x64/CalvaRex.zip";
                    }
                    else
                    {
                        url = "https://updates.example/release/x64/CalvaRex_x64.msi";
                    }
                }
                WebClient downloadClient = new WebClient();
                ServicePointManager.Expect100Continue = true;
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                if(!installedVersion)
                {
                    downloadClient.DownloadFile(url, tempPath + "CalvaRex.zip");
                }
                else
                {
                    downloadClient.DownloadFile(url, tempPath + "CalvaRex.msi");
                }
                downloadClient.Dispose();
                // The service is stopped and uninstalled before the files are replaced; failures
                // here do not stop the update.
                try
                {
                    if(utils.checkIfServiceInstalled())
                    {
                        if(utils.isServiceRunning())
                        {
                            utils.stopService();
                        }
                        utils.uninstallService();
                    }
                }
                catch(Exception ex)
                {
                    //do nothing
                }
                if(!installedVersion)
                {
                    // Reuses the task method for unzipping, with parameter 1 as the archive and 2
                    // as the target folder; parameters 0 and 3 are left empty.
                    Method tempMethod = new Method();
                    tempMethod.Type = "Unzip file";
                    tempMethod.Parameters = new ObservableCollection<string>();
                    tempMethod.Parameters.Add("");
                    tempMethod.Parameters.Add(tempPath + "CalvaRex.zip");
                    tempMethod.Parameters.Add(tempPath + "newVersion");
                    tempMethod.Parameters.Add("");
                    methods.zipUnzipFile(tempMethod);
                    StreamWriter sw = new StreamWriter(tempPath + "updateVersion.bat");
                    sw.WriteLine("@echo off");
                    // The batch file pauses by pinging the loopback address five times so this
                    // process can exit. It moves config aside, copies the new files over the
                    // install, deletes the config folder that came with the package, restores the
                    // original one, and starts the app again.
                    sw.WriteLine("ping 127.0.0.1 -n 5 > nul");
                    sw.WriteLine("RENAME \"" + exePath + "\\config\" \"config_original\"");
                    sw.WriteLine("Xcopy \"" + tempPath + "newVersion\" \"" + exePath + "\" /s /e /y");
                    sw.WriteLine("rmdir /s /q \"" + exePath + "\\config\"");
                    sw.WriteLine("RENAME \"" + exePath + "\\config_original\" \"config\"");
                    sw.WriteLine("start /d \"" + exePath + "\" CalvaRex.exe");
                    sw.Close();
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(tempPath + "updateVersion.bat") { WindowStyle = System.Diagnostics.ProcessWindowStyle.Minimized });
                }
                else
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(tempPath + "CalvaRex.msi"){ WindowStyle = System.Diagnostics.ProcessWindowStyle.Normal});
                }
            }
            catch (Exception ex)
            {
                // Any download, unzip or launch failure is shown to the user, and the window is
                // then closed by the caller.
                System.Windows.MessageBox.Show("Update error:" + Environment.NewLine + Environment.NewLine + ex.Message);
            }
        }
        private void windowMinimize(object sender, RoutedEventArgs e)
        {
            // Setting Minimized triggers OnStateChanged, which hides the window to the tray.
            this.WindowState = System.Windows.WindowState.Minimized;
        }
        /// <summary>
        /// The caption of windowMaxNormal also records the state: "2" means the window currently
        /// fills the work area. The enlarged state is produced by sizing the window to the work
        /// area while staying in Normal state. The saved size is used to restore it, and 1400 by
        /// 500 replaces a saved size that already filled the work area.
        /// </summary>
        private void windowMaximize(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.Screen thisScreen = System.Windows.Forms.Screen.FromHandle(new WindowInteropHelper(this).Handle);
            this.MaxHeight = thisScreen.WorkingArea.Height;
            if (windowMaxNormal.Text == "2")
            {
                windowMaxNormal.Text = "1";
                this.Width = previousWidth;
                this.Height = previousHeight;
                this.WindowState = System.Windows.WindowState.Normal;
            }
            else
            {
                windowMaxNormal.Text = "2";
                previousWidth = this.Width;
                previousHeight = this.Height;
                if ((previousWidth == System.Windows.SystemParameters.WorkArea.Width)
                    && (previousHeight == System.Windows.SystemParameters.WorkArea.Height))
                {
                    previousWidth = 1400;
                    previousHeight = 500;
                }
                this.Width = System.Windows.SystemParameters.WorkArea.Width;
                this.Height = System.Windows.SystemParameters.WorkArea.Height;
                Left = thisScreen.WorkingArea.Left;
                Top = thisScreen.WorkingArea.Top;
                this.WindowState = System.Windows.WindowState.Normal;
            }
        }
        /// <summary>
        /// Saves the current size for the next start, removes the tray icon, and exits with code 1.
        /// A running service is left alone.
        /// </summary>
        private void windowClose(object sender, RoutedEventArgs e)
        {
            appSettings.windowHeight = this.Height;
            appSettings.windowWidth = this.Width;
            utils.writeAppConfigs(exePath + "\\config\\", appSettings);
            nIcon.Visible = false;
            nIcon.Dispose();
            System.Environment.Exit(1);
        }
        /// <summary>
        /// The tray Exit also stops a running service before exiting, but does not save the window
        /// size.
        /// </summary>
        private void windowCloseNotifyIcon(object sender, EventArgs e)
        {
            nIcon.Visible = false;
            nIcon.Dispose();
            if (utils.isServiceRunning())
            {
                utils.stopService();
            }
            System.Environment.Exit(1);
        }
    }
}
