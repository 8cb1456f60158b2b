/*
 * Hosts the task list and everything the user does with it. The constructor loads settings and the
 * task, email, ODBC and FTP configs into static lists, migrates old task formats, and hands the
 * same list references to a Scheduler. It then restores the window size and sets up the tray icon.
 * Row and menu handlers change userTasks in place, then call refreshUI, writeConfigs and, where
 * the background service may need the change, notifyService. Startup runs in order: constructor,
 * then the Loaded handler handleStartupParams, then the ContentRendered handler showLicense, which
 * ends with an automatic checkVersion. Scheduling runs either in-process through Scheduler or in a
 * service, in which case updateUIService polls the service's config file and copies task status
 * back into the list.
 */
using MaterialDesignThemes.Wpf;
using static MaterialDesignThemes.Wpf.Transitions.TransitionAssist;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace tasker
{

    public partial class MainWindow : Window
    {
        /// <summary>
        /// DragMove is only valid while the left button is held, so it is called straight from this
        /// press. Pressing on any area that doesn't handle the click itself lets the user drag the
        /// window.
        /// </summary>
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            DragMove();
        }

        /// <summary>
        /// Minimizing hides the window completely, so no taskbar entry is left. The tray icon's
        /// double-click handler in the constructor is the way back: it calls Show and restores
        /// Normal state.
        /// </summary>
        protected override void OnStateChanged(EventArgs e)
        {
            if (this.WindowState == System.Windows.WindowState.Minimized)
                this.Hide();

            base.OnStateChanged(e);
        }

        /// <summary>
        /// Static shared state. The constructor replaces these with the loaded configs and assigns
        /// the same list references to the scheduler, so adding, removing or editing tasks here is
        /// seen by the scheduler without copying.
        /// </summary>
        public static AppSettings appSettings = new AppSettings();
        public static List<TaskConfig> userTasks = new List<TaskConfig>();
        public static List<EmailAccount> userEmailAccounts = new List<EmailAccount>();
        public static List<ODBCConnection> userODBCAccounts = new List<ODBCConnection>();
        public static List<FTPConnection> userFTPAccounts = new List<FTPConnection>();

        BackgroundWorker worker = new BackgroundWorker();
        DateTime taskerStart = DateTime.Now;

        private bool taskerExecute = false;
        /// <summary>
        /// Major.minor of the entry assembly version, parsed as a double in the constructor. It is
        /// compared against the online version in checkVersion and shown in About.
        /// </summary>
        private double appVersion = 0.0;
        /// <summary>
        /// Size to return to when windowMaximize leaves its expanded state. It is overwritten each
        /// time the window is expanded.
        /// </summary>
        public double previousHeight = 500;
        public double previousWidth = 1400;
        /// <summary>
        /// True when the config folder was found under the user's Documents folder rather than next
        /// to the executable. It decides which line of the version file is read and whether updates
        /// download a zip or an installer.
        /// </summary>
        private bool installedVersion = false;
        private string[] commandArguments;
        /// <summary>
        /// Set to true by setUIResponse when the user confirms a dialog. Callers that await a
        /// confirmation dialog read it after the dialog closes and reset it to false, so a stale
        /// yes is never reused.
        /// </summary>
        private bool uiResponse = false;

        MethodLibary methods = new MethodLibary();
        TriggerLibrary triggers = new TriggerLibrary();
        UtilLibrary utils = new UtilLibrary();
        Scheduler scheduler = new Scheduler();

        /// <summary>
        /// Root for all config and update paths. BaseDirectory normally ends in a backslash, so
        /// appending "\\config" gives a doubled separator, which Windows path handling accepts. The
        /// constructor may replace this with the Documents location.
        /// </summary>
        string exePath = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Folder polled by updateUIService for the service's config file. It is recomputed on
        /// every loop pass from appSettings.configsPath.
        /// </summary>
        string configsPath = AppDomain.CurrentDomain.BaseDirectory;

        System.Windows.Forms.NotifyIcon nIcon = new System.Windows.Forms.NotifyIcon();

        [DllImport("User32.dll")]
        static extern uint GetWindowThreadProcessId(IntPtr hWnd, out int lpdwProcessId);

        /// <summary>
        /// Starts at construction time, so the polling loop only reacts to service config writes
        /// that happen after this window was created.
        /// </summary>
        DateTime lastModifiedConfigs = DateTime.Now;
        /// <summary>
        /// Guard so startConfigMonitor launches at most one polling loop for the life of the
        /// window.
        /// </summary>
        bool configMonitorStarted = false;

        public MainWindow()
        {
            SetDisableTransitions(this, true);
            commandArguments = Environment.GetCommandLineArgs();

            Version v = System.Reflection.Assembly.GetEntryAssembly().GetName().Version;
            appVersion = double.Parse(v.ToString().Substring(0, v.ToString().IndexOf('.', v.ToString().IndexOf('.') + 1)), CultureInfo.InvariantCulture);

            InitializeComponent();
            // showLicense must wait for ContentRendered because it shows dialogs in the window's
            // DialogHosts, which need the content to exist.
            ContentRendered += showLicense;
            Loaded += new RoutedEventHandler(handleStartupParams);

            // Check if the app was installed via the MSI installer
            bool rootDirChanged = false;
            // A missing config folder next to the executable combined with one under Documents
            // means an installed copy. In that case the root moves there, and the working
            // directory follows so relative paths resolve against it.
            if (!Directory.Exists(exePath + "\\config") && Directory.Exists(Environment.GetFolderPath(System.Environment.SpecialFolder.Personal) + "\\CalvaRex\\config\\"))
            {
                exePath = Environment.GetFolderPath(System.Environment.SpecialFolder.Personal) + "\\CalvaRex\\";
                rootDirChanged = true;
                installedVersion = true;
                Directory.SetCurrentDirectory(exePath);
            }

            // App settings are read from the root's config folder. The task and account configs
            // below are then read from the location those settings name.
            appSettings = utils.readAppSettings(exePath + "\\config\\");
            if (rootDirChanged)
            {
                // Change config path settings to point to the documents folder as the default configs folder
                appSettings.configsPath = exePath + "\\config\\";
            }

            // Read account configs
            userTasks = utils.readConfigs(appSettings, false);
            // Each account list is read independently. adjustLegacyTasks later adds to
            // userFTPAccounts, so this read must happen before that migration.
            userEmailAccounts = utils.readEmailConfigs(appSettings);
            userODBCAccounts = utils.readODBCConfigs(appSettings);
            userFTPAccounts = utils.readFTPConfigs(appSettings);

            // The scheduler receives references, not copies. Later reassignment of a static field
            // here, for example of appSettings, does not reach the scheduler unless it is set
            // again.
            scheduler.appSettings = appSettings;
            scheduler.userTasks = userTasks;
            scheduler.userEmailAccounts = userEmailAccounts;
            scheduler.userODBCAccounts = userODBCAccounts;
            scheduler.userFTPAccounts = userFTPAccounts;
            scheduler.UI = this;

            // First-run placeholder replacement runs before legacy migration, and both run before
            // NextRun is cleared and recomputed below, so schedules are computed from the final
            // parameter values.
            setFirstStartupParameters();
            adjustLegacyTasks();

            try
            {
                // Read settings and apply them
                utils.setTheme(appSettings.darkTheme);

                // A saved size of zero or less means no size was stored, so the XAML default size
                // is kept.
                if (appSettings.windowWidth > 0 && appSettings.windowHeight > 0)
                {
                    Width = appSettings.windowWidth;
                    Height = appSettings.windowHeight;

                    // A saved size exactly equal to the work area means the window was closed
                    // while expanded by windowMaximize. It is therefore also placed at the
                    // top-left corner of its screen's working area.
                    if (appSettings.windowWidth == SystemParameters.WorkArea.Width && appSettings.windowHeight == SystemParameters.WorkArea.Height)
                    {
                        var activeScreenInfo = System.Windows.Forms.Screen.FromHandle(new System.Windows.Interop.WindowInteropHelper(this).Handle);
                        Left = activeScreenInfo.WorkingArea.Left;
                        Top = activeScreenInfo.WorkingArea.Top;
                    }
                }

                // NextRun is cleared for every task so the setTaskNextRunTimes call after this
                // block recomputes it instead of trusting a stored value.
                for (int x = 0; x < userTasks.Count; x++)
                {
                    userTasks[x].NextRun = null;
                }
            }
            catch (Exception e) { }

            // Next run times are computed once here. refreshUI queues a second computation on the
            // dispatcher after binding the grid.
            scheduler.setTaskNextRunTimes();
            refreshUI(0);

            // Set-up notify icon in tray
            var iconUri = new Uri("pack://application:,,,/CalvaRex;component/calvarex.ico");
            // The icon comes from the application's embedded resources, not from a file on disk.
            var iconResourceInfo = System.Windows.Application.GetResourceStream(iconUri);
            using (var iconStream = iconResourceInfo.Stream)
            {
                nIcon.Icon = new System.Drawing.Icon(iconStream);
            }

            nIcon.Visible = true;
            // Double-click on the tray icon is the only restore path after OnStateChanged has
            // hidden the window.
            nIcon.DoubleClick += delegate (object sender, EventArgs args)
            {
                this.Show();
                this.WindowState = System.Windows.WindowState.Normal;
            };

            nIcon.Text = "CalvaRex";
            // When a balloon tip closes, the icon that raised it is hidden and disposed.
            nIcon.BalloonTipClosed += (object sender,
                                      EventArgs e) =>
            {
                var thisIcon = (System.Windows.Forms.NotifyIcon)sender;
                thisIcon.Visible = false;
                thisIcon.Dispose();
            };

            nIcon.ContextMenuStrip = new System.Windows.Forms.ContextMenuStrip();
            // The tray menu's Exit goes to windowCloseNotifyIcon, which also stops the service.
            // This differs from windowClose.
            nIcon.ContextMenuStrip.Items.Add("Exit", null, new EventHandler(windowCloseNotifyIcon));

            if (commandArguments.Length > 0)
            {
                for (int i = 0; i < commandArguments.Length; i++)
                {
                    // Any argument containing "startup" starts the window minimized, but only when
                    // runSchedulingAtStart is set. startupRun tells handleStartupParams to hide
                    // the window once it has loaded. GetCommandLineArgs includes the executable
                    // path at index 0, and that entry is tested too.
                    if (commandArguments[i].Contains("startup") && appSettings.runSchedulingAtStart)
                    {
                        this.WindowState = System.Windows.WindowState.Minimized;
                        scheduler.startupRun = true;
                    }
                }
            }
        }

        public void acceptLicense(object sender, RoutedEventArgs e)
        {
            // Creating license.txt is what records acceptance. showLicense and
            // setFirstStartupParameters test for its presence, and showLicense uses its creation
            // time to delay the startup tip by a day.
            File.CreateText(exePath + "\\config\\license.txt");
            DialogHost.CloseDialogCommand.Execute(null, null);
        }

        public void addTask(object sender, RoutedEventArgs e)
        {
            AddTaskNew newTaskWindow = new AddTaskNew();
            newTaskWindow.ShowDialog();
            // windowOut is read after the modal dialog closes. A task is kept only if it has at
            // least one trigger and at least one method, so a cancelled or incomplete dialog adds
            // nothing.
            TaskConfig newTask = newTaskWindow.windowOut;

            if (newTask.Triggers.Count > 0 && newTask.Methods.Count > 0)
            {
                // The new task goes through runAllTriggers before it joins the shared list.
                // refreshUI then selects it by OrderID, and both configs are saved before the
                // service is notified.
                scheduler.runAllTriggers(newTask, false, true);
                userTasks.Add(newTask);
                refreshUI(newTask.OrderID);
                utils.writeConfigs(userTasks, appSettings, false);
                utils.writeAppConfigs(exePath + "\\config\\", appSettings);
                utils.notifyService(appSettings);
            }
        }

        /// <summary>
        /// Fills in fields missing from tasks saved by older formats and rewrites old inline-FTP
        /// method parameters into the connection-based layout. It always rewrites the task and FTP
        /// config files, even when nothing changed.
        /// </summary>
        public void adjustLegacyTasks()
        {
            // Check is task is legacy from an older version. If it is, then add missing properties
            for (int i = 0; i < userTasks.Count; i++)
            {
                if (userTasks[i].ActivationDateTime == null)
                {
                    try
                    {
                        // Takes the text after the first " on " in LastModified and parses it as a
                        // date. If " on " is absent, IndexOf returns -1, so the substring starts
                        // at index 3. That normally fails to parse, and the catch falls back to
                        // today.
                        DateTime d = DateTime.Parse(userTasks[i].LastModified.Substring(userTasks[i].LastModified.IndexOf(" on ") + 4, userTasks[i].LastModified.Length - (userTasks[i].LastModified.IndexOf(" on ") + 4)));
                        userTasks[i].ActivationDateTime = d.Date.ToString();
                    }
                    catch (Exception e)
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
                // An OrderID of 0 marks a task saved before ordering existed. It gets its list
                // position plus one, so the first task becomes 1. refreshUI treats 0 as "select
                // nothing".
                if (userTasks[i].OrderID == 0)
                {
                    userTasks[i].OrderID = i + 1;
                }
                for (int x = 0; x < userTasks[i].Triggers.Count; x++)
                {
                    // Old high-frequency time triggers may have blank slots 2 to 4. Blanks are
                    // filled with all seven day names, "0" and "24"; filled slots are left as they
                    // are.
                    if (userTasks[i].Triggers[x].Type == "On time" && userTasks[i].Triggers[x].Parameters[0] == "High frequency")
                    {
                        if (userTasks[i].Triggers[x].Parameters[2] == "")
                        {
                            userTasks[i].Triggers[x].Parameters[2] = "Monday,Tuesday,Wednesday,Thursday,Friday,Saturday,Sunday";
                        }
                        if (userTasks[i].Triggers[x].Parameters[3] == "")
                        {
                            userTasks[i].Triggers[x].Parameters[3] = "0";
                        }
                        if (userTasks[i].Triggers[x].Parameters[4] == "")
                        {
                            userTasks[i].Triggers[x].Parameters[4] = "24";
                        }
                    }
                }
                for (int x = 0; x < userTasks[i].Methods.Count; x++)
                {
                    if (userTasks[i].Methods[x].Type == "Download file with FTP")
                    {
                        // An old-format download stores a true/false flag in slot 4. The new
                        // layout clears slot 4, so a migrated entry no longer matches this test
                        // and is never converted twice.
                        if (userTasks[i].Methods[x].Parameters[4].ToLower() == "true" || userTasks[i].Methods[x].Parameters[4].ToLower() == "false")
                        {
                            // Substring(0, 6) throws on a slot shorter than six characters, and
                            // nothing in this method catches it. Only values starting with the ftp
                            // scheme are converted.
                            if (userTasks[i].Methods[x].Parameters[0].Substring(0, 6) == "ftp://")
                            {
                                // After the six-character scheme is removed, the host is
                                // everything before the first slash and the path keeps that slash.
                                // For example, the address host/dir/f.txt gives host "host" and
                                // path "/dir/f.txt".
                                string address = userTasks[i].Methods[x].Parameters[0].Substring(6, userTasks[i].Methods[x].Parameters[0].Length - 6);
                                string host = address.Substring(0, address.IndexOf('/'));
                                string path = address.Substring(address.IndexOf('/'));
                                string localPath = userTasks[i].Methods[x].Parameters[3];
                                string ftpUsername = userTasks[i].Methods[x].Parameters[1];
                                string ftpPwd = userTasks[i].Methods[x].Parameters[2];
                                string ftpIsSSHEncrypted = userTasks[i].Methods[x].Parameters[4];
                                string ftpUseSSL = userTasks[i].Methods[x].Parameters[5];
                                // A returned connection whose Host is null means no FTP connection
                                // exists for this host. Only then is one created from the inline
                                // credentials. An existing connection for the host is reused as
                                // is, and its stored credentials win.
                                if (utils.getFTPConnection("FTP", host, userFTPAccounts).Host == null)
                                {
                                    FTPConnection newFTPConn = new FTPConnection();
                                    newFTPConn.Type = "FTP";
                                    newFTPConn.Host = host;
                                    newFTPConn.Username = ftpUsername;
                                    if (ftpPwd != "")
                                    {
                                        // A non-empty password is stored only after passing
                                        // through utils.Protect. An empty password leaves Pwd
                                        // unset.
                                        newFTPConn.Pwd = utils.Protect(ftpPwd);
                                    }
                                    newFTPConn.SSL = ftpUseSSL;
                                    userFTPAccounts.Add(newFTPConn);
                                }
                                // New download layout: host, remote path, local path, the old
                                // slot-4 flag, then two blanks. The credentials now live in the
                                // FTP connection list.
                                userTasks[i].Methods[x].Parameters[0] = host;
                                userTasks[i].Methods[x].Parameters[1] = path;
                                userTasks[i].Methods[x].Parameters[2] = localPath;
                                userTasks[i].Methods[x].Parameters[3] = ftpIsSSHEncrypted;
                                userTasks[i].Methods[x].Parameters[4] = "";
                                userTasks[i].Methods[x].Parameters[5] = "";
                            }
                        }
                    }
                    if (userTasks[i].Methods[x].Type == "Upload file with FTP")
                    {
                        // Uploads are recognized by a true/false flag in slot 5, with the remote
                        // URL in slot 1 and the local file in slot 0.
                        if (userTasks[i].Methods[x].Parameters[5].ToLower() == "true" || userTasks[i].Methods[x].Parameters[5].ToLower() == "false")
                        {
                            if (userTasks[i].Methods[x].Parameters[1].Substring(0, 6) == "ftp://")
                            {
                                string address = userTasks[i].Methods[x].Parameters[1].Substring(6, userTasks[i].Methods[x].Parameters[1].Length - 6);
                                string host = address.Substring(0, address.IndexOf('/'));
                                string path = address.Substring(address.IndexOf('/'));
                                string filepath = userTasks[i].Methods[x].Parameters[0];
                                string ftpUsername = userTasks[i].Methods[x].Parameters[2];
                                string ftpPwd = userTasks[i].Methods[x].Parameters[3];
                                string ftpIsSSHEncrypted = userTasks[i].Methods[x].Parameters[4];
                                string ftpUseSSL = userTasks[i].Methods[x].Parameters[5];
                                if (utils.getFTPConnection("FTP", host, userFTPAccounts).Host == null)
                                {
                                    FTPConnection newFTPConn = new FTPConnection();
                                    newFTPConn.Type = "FTP";
                                    newFTPConn.Host = host;
                                    newFTPConn.Username = ftpUsername;
                                    if (ftpPwd != "")
                                    {
                                        newFTPConn.Pwd = utils.Protect(ftpPwd);
                                    }
                                    newFTPConn.SSL = ftpUseSSL;
                                    userFTPAccounts.Add(newFTPConn);
                                }
                                // New upload layout: host, local file, remote path, the old slot-4
                                // flag, then two blanks.
                                userTasks[i].Methods[x].Parameters[0] = host;
                                userTasks[i].Methods[x].Parameters[1] = filepath;
                                userTasks[i].Methods[x].Parameters[2] = path;
                                userTasks[i].Methods[x].Parameters[3] = ftpIsSSHEncrypted;
                                userTasks[i].Methods[x].Parameters[4] = "";
                                userTasks[i].Methods[x].Parameters[5] = "";
                            }
                        }
                    }
                    if (userTasks[i].Methods[x].Type == "Delete file with FTP")
                    {
                        // Deletes are recognized by slot 5 and carry the URL in slot 0. No local
                        // path or flag is kept.
                        if (userTasks[i].Methods[x].Parameters[5].ToLower() == "true" || userTasks[i].Methods[x].Parameters[5].ToLower() == "false")
                        {
                            if (userTasks[i].Methods[x].Parameters[0].Substring(0, 6) == "ftp://")
                            {
                                string address = userTasks[i].Methods[x].Parameters[0].Substring(6, userTasks[i].Methods[x].Parameters[0].Length - 6);
                                string host = address.Substring(0, address.IndexOf('/'));
                                string path = address.Substring(address.IndexOf('/'));
                                string ftpUsername = userTasks[i].Methods[x].Parameters[1];
                                string ftpPwd = userTasks[i].Methods[x].Parameters[2];
                                string ftpUseSSL = userTasks[i].Methods[x].Parameters[5];
                                if (utils.getFTPConnection("FTP", host, userFTPAccounts).Host == null)
                                {
                                    FTPConnection newFTPConn = new FTPConnection();
                                    newFTPConn.Type = "FTP";
                                    newFTPConn.Host = host;
                                    newFTPConn.Username = ftpUsername;
                                    if (ftpPwd != "")
                                    {
                                        newFTPConn.Pwd = utils.Protect(ftpPwd);
                                    }
                                    newFTPConn.SSL = ftpUseSSL;
                                    userFTPAccounts.Add(newFTPConn);
                                }
                                // New delete layout: host and remote path, with the other four
                                // slots cleared.
                                userTasks[i].Methods[x].Parameters[0] = host;
                                userTasks[i].Methods[x].Parameters[1] = path;
                                userTasks[i].Methods[x].Parameters[2] = "";
                                userTasks[i].Methods[x].Parameters[3] = "";
                                userTasks[i].Methods[x].Parameters[4] = "";
                                userTasks[i].Methods[x].Parameters[5] = "";
                            }
                        }
                    }
                }
            }
            // Both files are written because the migration may have changed task parameters and
            // added FTP connections. The two must stay consistent, since migrated methods now
            // refer to connections by host.
            utils.writeConfigs(userTasks, appSettings, false);
            utils.writeFTPConfigs(userFTPAccounts, appSettings);
        }

        /// <summary>
        /// Checks for updates. With a null sender it is the automatic check from showLicense. A
        /// non-null sender means the user asked, which adds an "up to date" dialog and re-shows a
        /// version that was already announced.
        /// </summary>
        async void checkVersion(object sender, RoutedEventArgs e)
        {
            try
            {
                // The automatic check stays silent while the window is minimized, for example
                // after a startup launch.
                if (this.WindowState == System.Windows.WindowState.Minimized)
                {
                    return;
                }
                double d = 0.0;
                string onlineVersionXmlFile = exePath + "\\config\\version.txt";
                string uri = @"https://updates.example/version.txt";
                using (var client = new WebClient())
                {
                    if (File.Exists(onlineVersionXmlFile))
                    {
                        string[] info = File.ReadAllLines(onlineVersionXmlFile);
                        if (!installedVersion)
                        {
                            d = double.Parse(info[0], CultureInfo.InvariantCulture);
                        }
                        else
                        {
                            if (info.Length > 3)
                            {
                                d = double.Parse(info[3], CultureInfo.InvariantCulture);
                            }
                        }
                        File.Delete(onlineVersionXmlFile);
                    }

                    System.Net.ServicePointManager.Expect100Continue = true;
                    // Forces TLS 1.2 for the whole process before downloading. This setting also
                    // applies to later web requests made anywhere in the app.
                    System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                    client.DownloadFile(uri, onlineVersionXmlFile);
                    client.Dispose();

                    string[] lines = File.ReadAllLines(onlineVersionXmlFile);

                    var onlineVersion = double.Parse(lines[0], CultureInfo.InvariantCulture);
                    if (installedVersion)
                    {
                        onlineVersion = double.Parse(lines[3], CultureInfo.InvariantCulture);
                    }

                    // The && binds tighter than ||. A newer version is announced when it differs
                    // from the one seen last time, or always when the user asked. Example:
                    // appVersion 1.8, online 1.9, previous file also 1.9 means the automatic check
                    // is silent but a manual check shows the dialog.
                    if (onlineVersion > appVersion && onlineVersion != d || (onlineVersion > appVersion && sender != null))
                    {
                        Application.Current.Dispatcher.Invoke(new Action(() =>
                        {
                            // Each semicolon-separated change becomes its own bullet line in the
                            // dialog body.
                            string[] changes = lines[2].Split(';');
                            string content = "Changes: ";
                            for (int i = 0; i < changes.Length; i++)
                            {
                                content += Environment.NewLine + " - " + changes[i];
                            }
                            content += Environment.NewLine + Environment.NewLine + "Update CalvaRex now?";

                            var dContext = new DialogContent();
                            dContext.Header = "New version available (" + lines[0] + ")!";
                            dContext.Subheader = content;
                            // The result is not awaited. The dialog stays open in updateHost while
                            // this method goes on to the status check below.
                            var result = DialogHost.Show(dContext, "updateHost");
                        }));

                    }
                    else
                    {
                        if (sender != null)
                        {
                            Application.Current.Dispatcher.Invoke(new Action(() =>
                            {
                                var dContext = new DialogContent();
                                dContext.Header = "Your CalvaRex is up to date!";
                                dContext.Subheader = "If you noticed any bugs please send an email to contact@updates.example or write to our online community forum";
                                var result = DialogHost.Show(dContext, "notificationHost");
                            }));
                        }
                    }

                    // Any status word other than "live" shows the expiry dialog, removes the
                    // startup registry entry and exits through windowClose.
                    if (lines[1] != "live")
                    {
                        Application.Current.Dispatcher.Invoke(new Action(() =>
                        {
                            if (this.WindowState == System.Windows.WindowState.Minimized)
                            {
                                this.WindowState = System.Windows.WindowState.Normal;
                            }

                            var dContext = new DialogContent();
                            dContext.Header = "Free version expired";
                            dContext.Subheader = "The beta run of CalvaRex has ended, please visit updates.example for updates. Thank you for using CalvaRex!.";
                            var result = DialogHost.Show(dContext, "notificationHost");

                            utils.setStartupInRegistry(false);
                            windowClose(null, new RoutedEventArgs());
                        }));
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures of any kind, such as no network or a malformed file, are ignored, so
                // the app keeps running. After a fixed cutoff hard-coded in this condition, the
                // same expiry flow runs instead.
                if (DateTime.Today > new DateTime(2029, 12, 31))
                {
                    if (this.WindowState == System.Windows.WindowState.Minimized)
                    {
                        this.WindowState = System.Windows.WindowState.Normal;
                    }

                    var dContext = new DialogContent();
                    dContext.Header = "Free version expired";
                    dContext.Subheader = "The beta run of CalvaRex has ended, please visit updates.example for updates. Thank you for using CalvaRex!.";
                    var result = await DialogHost.Show(dContext, "notificationHost");

                    utils.setStartupInRegistry(false);
                    windowClose(null, new RoutedEventArgs());
                }
            }
        }

        private void cloneTask(object sender, RoutedEventArgs e)
        {
            try
            {
                // Clones every selected row. Each clone is saved as soon as it is added, and the
                // service is notified once at the end.
                var selectedTasks = TaskList.SelectedItems.OfType<TaskConfig>().ToList();
                for (int i = 0; i < selectedTasks.Count; i++)
                {
                    TaskConfig selectedTask = selectedTasks[i];
                    TaskConfig newTask = utils.cloneTask(selectedTask, false);
                    scheduler.runAllTriggers(newTask, false, true);
                    userTasks.Add(newTask);
                    refreshUI(newTask.OrderID);
                    utils.writeConfigs(userTasks, appSettings, false);
                }
                utils.notifyService(appSettings);
            }
            catch (Exception ex) { }
        }

        public void declineLicense(object sender, RoutedEventArgs e)
        {
            // Declining exits at once with code 1. license.txt is never created, so the license
            // dialog appears again on the next launch.
            Environment.Exit(1);
        }

        private void doubleClickBar(object sender, MouseButtonEventArgs e)
        {
            // Double-clicking the title bar toggles the custom expand and restore in
            // windowMaximize.
            windowMaximize(null, null);
        }

        private void editTask(object sender, RoutedEventArgs e)
        {
            // Only run this code if editTask action comes from within a row of the data grid
            DependencyObject dep = sender as Visual;
            // Walks up the visual tree from the clicked element to its DataGridRow. A click that
            // did not come from inside a row reaches null and the handler returns.
            while ((dep != null) && !(dep is DataGridRow))
            {
                dep = VisualTreeHelper.GetParent(dep);
            }
            if (dep == null)
                return;

            if (dep is DataGridRow)
            {
                int selectedTaskID = ((TaskConfig)(((DataGridRow)dep).Item)).ID;
                // The row item is the same object held in userTasks, because the grid's
                // ItemsSource is that list. The edit window is therefore given the live task, not
                // a copy.
                TaskConfig newTaskConfig = (TaskConfig)((DataGridRow)dep).Item;
                for (int i = 0; i < userTasks.Count; i++)
                {
                    if (userTasks[i].ID == selectedTaskID)
                    {
                        AddTaskNew newTaskWindow = new AddTaskNew();

                        newTaskWindow.newTaskConfig = newTaskConfig;

                        if (newTaskConfig.Name != "")
                        {
                            newTaskWindow.taskName.Text = newTaskConfig.Name;
                        }

                        // Any status other than "Inactive", including "Error", shows as activated.
                        if (newTaskConfig.Status == "Inactive")
                        {
                            newTaskWindow.taskActivation.IsChecked = false;
                        }
                        else
                        {
                            newTaskWindow.taskActivation.IsChecked = true;
                        }
                        // Only the exact string "True" checks the execution-type box. For
                        // deactivate-on-error, anything but "False" checks the box, so a missing
                        // value defaults to on.
                        if (newTaskConfig.ExecutionType == "True")
                        {
                            newTaskWindow.taskExecutionType.IsChecked = true;
                        }
                        else
                        {
                            newTaskWindow.taskExecutionType.IsChecked = false;
                        }

                        // Old tasks may lack TriggerConditions. It is set to "False" on the live
                        // object so the dialog and later saves see a value.
                        if (newTaskConfig.TriggerConditions == null) { newTaskConfig.TriggerConditions = "False"; }

                        if (newTaskConfig.TriggerConditions == "True") { newTaskWindow.triggerConditions.IsChecked = true; }
                        else { newTaskWindow.triggerConditions.IsChecked = false; }

                        if (newTaskConfig.DeactivateOnError == "False") { newTaskWindow.taskDeactivateOnError.IsChecked = false; }
                        else { newTaskWindow.taskDeactivateOnError.IsChecked = true; }

                        // An unparsable expiry value clears the date and sets midnight rather than
                        // failing the edit.
                        if (newTaskConfig.ExpiryDateTime != "")
                        {
                            try
                            {
                                DateTime d = DateTime.Parse(newTaskConfig.ExpiryDateTime);
                                newTaskWindow.taskExpiryDate.Text = d.Date.ToString();
                                newTaskWindow.taskExpiryTime.TextDate = d.TimeOfDay.ToString(@"hh\:mm\:ss", CultureInfo.InvariantCulture);
                            }
                            catch (Exception ex)
                            {
                                newTaskWindow.taskExpiryDate.Text = "";
                                newTaskWindow.taskExpiryTime.TextDate = "00:00:00";
                            }
                        }
                        else
                        {
                            newTaskWindow.taskExpiryDate.Text = "";
                            newTaskWindow.taskExpiryTime.TextDate = "00:00:00";
                        }

                        if (newTaskConfig.ActivationDateTime != "")
                        {
                            try
                            {
                                DateTime d = DateTime.Parse(newTaskConfig.ActivationDateTime);
                                newTaskWindow.taskActivateDate.Text = d.Date.ToString();
                                newTaskWindow.taskActivateTime.TextDate = d.TimeOfDay.ToString(@"hh\:mm\:ss", CultureInfo.InvariantCulture);
                            }
                            catch (Exception ex)
                            {
                                newTaskWindow.taskActivateDate.Text = "";
                                newTaskWindow.taskActivateTime.TextDate = "00:00:00";
                            }
                        }
                        else
                        {
                            // An empty activation value defaults the date to today at midnight. An
                            // unparsable value clears the date instead.
                            newTaskWindow.taskActivateDate.Text = DateTime.Today.ToString();
                            newTaskWindow.taskActivateTime.TextDate = "00:00:00";
                        }

                        newTaskWindow.taskActionDelay.Text = newTaskConfig.DelayActionsAfterTriggerFire.ToString();

                        for (int j = 0; j < newTaskConfig.Methods.Count; j++)
                        {
                            CardElement newElement = new CardElement();
                            // Method cards get a number suffix only when there are two or more
                            // methods. Card ids are "M" or "T" plus the zero-based index, for
                            // example "M0", "M1", "T0".
                            if (newTaskConfig.Methods.Count > 1)
                            {
                                newElement.cardNumberTitle = " " + (j + 1).ToString();
                            }
                            newElement.cardHeaderElement = utils.getSimplifiedMethodType(newTaskConfig.Methods[j]);
                            newElement.cardSubheaderElement = utils.getMethodDescription(newTaskConfig.Methods[j], "subheading");
                            newElement.cardIconElement = utils.getIconMethods(newTaskConfig.Methods[j].Type);
                            newElement.cardID = "M" + j.ToString();
                            newTaskWindow.addCard(newTaskWindow.methodCardGrid, newElement, j);
                        }

                        for (int k = 0; k < newTaskConfig.Triggers.Count; k++)
                        {
                            CardElement newElement = new CardElement();
                            newElement.cardHeaderElement = newTaskConfig.Triggers[k].Type;
                            newElement.cardSubheaderElement = utils.getTriggerDescription(newTaskConfig.Triggers[k], "subheading");
                            newElement.cardIconElement = utils.getIconTriggers(newTaskConfig.Triggers[k].Type);
                            newElement.cardID = "T" + k.ToString();
                            newTaskWindow.addCard(newTaskWindow.triggerCardGrid, newElement, k);
                        }

                        newTaskWindow.addTaskButton.Content = "Update task";

                        newTaskWindow.ShowDialog();

                        // The edit counts as accepted when the result has at least one method;
                        // unlike addTask, triggers are not required. The entry at index i is
                        // replaced, rescheduled, reselected, saved and sent to the service.
                        if (newTaskWindow.windowOut.Methods.Count > 0)
                        {
                            userTasks[i] = newTaskWindow.windowOut;
                            scheduler.runAllTriggers(userTasks[i], false, true);
                            refreshUI(userTasks[i].OrderID);
                            utils.writeConfigs(userTasks, appSettings, false);
                            utils.writeAppConfigs(exePath + "\\config\\", appSettings);
                            utils.notifyService(appSettings);
                        }
                        break;
                    }
                }
            }
        }

        public string getLicenseText()
        {
            // Builds the agreement text shown in the first-run license dialog and in the About
            // window.
            string content = "CALVAREX SOFTWARE LICENSE AGREEMENT" + Environment.NewLine +

                 Environment.NewLine + "IMPORTANT: READ THESE TERMS BEFORE USING THE CALVAREX SOFTWARE. " +

                 Environment.NewLine + Environment.NewLine + "These license terms are an agreement between you and the creator of the CalvaRex software." +

                 Environment.NewLine + Environment.NewLine + "The CalvaRex software (the \"Software\") is freeware. By launching and / or using the Software, you agree to be bound by the terms of this agreement. If you do not agree with the terms of this license you must remove the Software files from your storage devices and cease to use the product." +

                 Environment.NewLine + Environment.NewLine + "LICENSE TERMS." +

                 Environment.NewLine + Environment.NewLine + "Under the terms of this license you may:" +
                 Environment.NewLine + "            1.1.Use the Software on any number of computers at any one time;" +
                 Environment.NewLine + "            1.2.Distribute the Software freely on online services, bulletin boards, or other electronic media as long as the files are distributed in their entirety, keep intact all the notices that refer to this License and to the absence of any warranty. This software may not be distributed for a fee without the permission of the copyright holder;" +

                 Environment.NewLine + Environment.NewLine + "You shall not:" +
                 Environment.NewLine + "            2.1.Use, copy, modify, transform or merge the Software except as provided in this agreement;" +
                 Environment.NewLine + "            2.2.Modify, decompile, disassemble or otherwise reverse engineer the Software;" +
                 Environment.NewLine + "            2.3.Sublicense, rent, lease, sell or assign any portion of the Software;" +
                 Environment.NewLine + "            2.4.Transfer, provide or make available the Software to any other party except as provided for in section 1.2." +

                 Environment.NewLine + Environment.NewLine + "By agreeing to the license terms you also accept the Code Project Open License(CPOL) 1.02, detailed at https://www.codeproject.com/info/cpol10.aspx, as well the license terms of the other third-party Software components (listed at Help->About->Program component licenses)" +

                 Environment.NewLine + Environment.NewLine + "NO WARRANTY." +
                 Environment.NewLine + "THE SOFTWARE PRODUCT AND ANY RELATED DOCUMENTATION IS PROVIDED \"AS IS\". NO WARRANTY OF ANY KIND IS EXPRESSED OR IMPLIED. YOU USE IT AT YOUR OWN RISK. THE CREATOR OF THE SOFTWARE WILL NOT BE LIABLE FOR DATA LOSS, DAMAGES (DIRECT OR INDIRECT), LOSS OF PROFITS OR ANY OTHER KIND OF LOSS WHILE USING OR MISUSING THIS SOFTWARE." +
                 Environment.NewLine + "IF YOUR LOCAL LAW ALLOWS YOU TO RECOVER DAMAGES FROM THE CREATOR OF THE SOFTWARE EVEN THOUGH THIS AGREEMENT DOES NOT, YOU CAN RECOVER UP TO $0.01 USD. YOU CANNOT RECOVER ANY OTHER DAMAGES, INCLUDING CONSEQUENTIAL, LOST PROFITS, SPECIAL, INDIRECT OR INCIDENTAL DAMAGES.";

            return content;
        }

        /// <summary>
        /// Returns the first task with a matching ID. When there is no match it returns a new empty
        /// TaskConfig, never null.
        /// </summary>
        TaskConfig getTaskByID(int id)
        {
            TaskConfig t = new TaskConfig();
            foreach (TaskConfig tC in userTasks)
            {
                if (tC.ID == id)
                {
                    t = tC;
                    break;
                }
            }

            return t;
        }

        /// <summary>
        /// Saves the whole task list after an edit made directly in the grid.
        /// </summary>
        public void gridEditConfigWrite(object sender, EventArgs e)
        {
            utils.writeConfigs(userTasks, appSettings, false);
        }

        public void handleStartupParams(object sender, EventArgs e)
        {
            // Runs the same start path as the toggle button, without a confirmation dialog.
            // startProcess closes any open dialog first.
            if (appSettings.runSchedulingAtStart)
            {
                startProcess(null, new RoutedEventArgs());
            }

            // Set in the constructor for startup launches. Hiding after Loaded keeps the window in
            // the tray only.
            if (scheduler.startupRun)
            {
                this.WindowState = System.Windows.WindowState.Minimized;
                Hide();
            }
        }

        void mainGridKeyPreview(object sender, System.Windows.Input.KeyEventArgs e)
        {
            var dataGrid = (DataGrid)sender;

            // Delete removes every selected task without confirmation. Each removal shifts every
            // later OrderID down by one so the order stays contiguous from 1.
            if (Key.Delete == e.Key)
            {
                var selectedTasks = TaskList.SelectedItems.OfType<TaskConfig>().ToList();
                for (int i = 0; i < selectedTasks.Count; i++)
                {
                    // selectedTasks holds the same objects as userTasks, so each OrderID read here
                    // already reflects earlier shifts. Example: with orders 1 to 4 and tasks 2 and
                    // 3 selected, removing 2 renumbers 3 and 4 to 2 and 3. The second pass then
                    // removes order 2, and the last task ends at 2.
                    int id = selectedTasks[i].ID;
                    int orderId = selectedTasks[i].OrderID;
                    for (int x = 0; x < userTasks.Count; x++)
                    {
                        if (userTasks[x].OrderID > orderId)
                        {
                            userTasks[x].OrderID = userTasks[x].OrderID - 1;
                        }
                    }
                    for (int j = 0; j < userTasks.Count; j++)
                    {
                        if (userTasks[j].ID == id)
                        {
                            userTasks.Remove(userTasks[j]);
                            break;
                        }
                    }
                }
                refreshUI();
                utils.writeConfigs(userTasks, appSettings, false);
                utils.notifyService(appSettings);
            }
        }

        public void manageEmail(object sender, RoutedEventArgs e)
        {
            ManageEmailAccounts manAccounts = new ManageEmailAccounts();
            // The account dialogs manage their accounts themselves. Afterwards only the service is
            // notified so it can pick up the change.
            manAccounts.ShowDialog();
            utils.notifyService(appSettings);
        }

        public void manageODBC(object sender, RoutedEventArgs e)
        {
            ManageODBCConnections manAccounts = new ManageODBCConnections();
            manAccounts.ShowDialog();
            utils.notifyService(appSettings);
        }

        public void manageFTP(object sender, RoutedEventArgs e)
        {
            ManageFTPConnections manAccounts = new ManageFTPConnections();
            manAccounts.ShowDialog();
            utils.notifyService(appSettings);
        }

        /// <summary>
        /// Copies settings into the Settings window, takes its output as the new appSettings, then
        /// brings scheduling in line with the chosen mode before saving.
        /// </summary>
        public async void manageSettings(object sender, RoutedEventArgs e)
        {
            Settings settingsWindow = new Settings();
            string initialConfigPath = appSettings.configsPath;
            settingsWindow.configPath.Text = appSettings.configsPath;
            if (appSettings.runAtStartup)
            {
                settingsWindow.startupRun.IsChecked = true;
            }
            else
            {
                settingsWindow.startupRun.IsChecked = false;
            }
            if (appSettings.runSchedulingAtStart)
            {
                settingsWindow.startupScheduling.IsChecked = true;
            }
            else
            {
                settingsWindow.startupScheduling.IsChecked = false;
            }
            if (appSettings.darkTheme)
            {
                settingsWindow.darkTheme.IsChecked = true;
            }
            else
            {
                settingsWindow.darkTheme.IsChecked = false;
            }
            // The checkbox shows notifications as enabled, so it is the inverse of the stored
            // dontNotifyUpdates flag.
            if (appSettings.dontNotifyUpdates)
            {
                settingsWindow.notifyUpdates.IsChecked = false;
            }
            else
            {
                settingsWindow.notifyUpdates.IsChecked = true;
            }
            if (appSettings.runAsService)
            {
                settingsWindow.serviceRun.IsChecked = true;
            }
            else
            {
                settingsWindow.serviceRun.IsChecked = false;
            }
            if (utils.checkIfServiceInstalled())
            {
                settingsWindow.serviceStatus.Content = "Installed";
            }
            else
            {
                settingsWindow.serviceStatus.Content = "Not installed";
            }

            settingsWindow.ShowDialog();

            // appSettings is replaced by the window's output object. The scheduler keeps the
            // reference it was given in the constructor.
            appSettings = settingsWindow.windowOut;

            // Adjust startup
            if (appSettings.runAsService)
            {
                if (!utils.checkIfServiceInstalled())
                {
                    if (scheduler.schedulerRunning)
                    {
                        scheduler.stopScheduler();
                        startStopProcess.Content = "Start scheduling";
                        startStopProcess.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#4CAF50"));
                        startStopProcess.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#4CAF50"));
                    }
                }
                else
                {
                    if (!utils.isServiceRunning())
                    {
                        scheduler.stopScheduler();
                        startStopProcess.Content = "Start scheduling";
                        startStopProcess.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#4CAF50"));
                        startStopProcess.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#4CAF50"));
                    }
                }
            }
            else
            {
                // Leaving service mode stops a running service and, if scheduling was marked
                // running, resets it and the button as well.
                if (utils.isServiceRunning())
                {
                    utils.stopService();
                    if (scheduler.schedulerRunning)
                    {
                        scheduler.stopScheduler();
                        startStopProcess.Content = "Start scheduling";
                        startStopProcess.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#4CAF50"));
                        startStopProcess.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#4CAF50"));
                    }
                }
            }

            utils.writeAppConfigs(exePath + "\\config\\", appSettings);
            // Tasks were loaded from the old folder at startup and are not reloaded here, so a
            // changed config path only takes effect after a restart.
            if (initialConfigPath != appSettings.configsPath)
            {
                var dContext = new DialogContent();
                dContext.Header = "CalvaRex restart required";
                dContext.Subheader = "Please restart the app to reload tasks from the new config folder.";
                var result = await DialogHost.Show(dContext, "notificationHost");
            }
        }

        private void mergeTasks(object sender, RoutedEventArgs e)
        {
            try
            {
                var selectedTasks = TaskList.SelectedItems.OfType<TaskConfig>().ToList();
                // Merging needs at least two selected tasks. The merged result is added as a new
                // task, and the originals stay in the list.
                if (selectedTasks.Count > 1)
                {
                    TaskConfig newTask = utils.mergeTasks(selectedTasks, false);
                    scheduler.runAllTriggers(newTask, false, true);
                    userTasks.Add(newTask);
                    refreshUI(newTask.OrderID);
                    utils.writeConfigs(userTasks, appSettings, false);
                    utils.notifyService(appSettings);
                }
            }
            catch (Exception ex) { }
        }

        void moveDownTask(object sender, RoutedEventArgs e)
        {
            // Only run this code if moveDownTask action comes from within a row of the data grid
            DependencyObject dep = sender as Visual;
            // Same row lookup as editTask. Clicks from outside a row do nothing.
            while ((dep != null) && !(dep is DataGridRow))
            {
                dep = VisualTreeHelper.GetParent(dep);
            }
            if (dep == null)
                return;

            if (dep is DataGridRow)
            {
                TaskConfig selectedTask = ((TaskConfig)((DataGridRow)dep).Item);
                int selectedTaskOrder = selectedTask.OrderID;

                // With contiguous OrderIDs from 1 to Count, an OrderID of Count or more is already
                // last.
                if (selectedTaskOrder >= userTasks.Count)
                    return;

                // setting a temp orderID value of -1 that is later changed
                for (int i = 0; i < userTasks.Count; i++)
                {
                    // The swap uses -1 as a temporary marker so the two tasks can be found apart.
                    // Example: moving 3 of 5 gives 3 to -1, 4 to 3, then -1 to 4. The moved task
                    // is reselected at 4.
                    if (userTasks[i].OrderID == selectedTaskOrder)
                    {
                        userTasks[i].OrderID = -1;
                        break;
                    }
                }

                // switching the two tasks' orderIDs
                for (int i = 0; i < userTasks.Count; i++)
                {
                    if (userTasks[i].OrderID == selectedTaskOrder + 1)
                    {
                        userTasks[i].OrderID = selectedTaskOrder;
                        break;
                    }
                }

                for (int i = 0; i < userTasks.Count; i++)
                {
                    if (userTasks[i].OrderID == -1)
                    {
                        userTasks[i].OrderID = selectedTaskOrder + 1;
                        break;
                    }
                }

                refreshUI(selectedTaskOrder + 1);
                utils.writeConfigs(userTasks, appSettings, false);
            }
        }

        void moveUpTask(object sender, RoutedEventArgs e)
        {
            // Only run this code if moveUpTask action comes from within a row of the data grid
            DependencyObject dep = sender as Visual;
            while ((dep != null) && !(dep is DataGridRow))
            {
                dep = VisualTreeHelper.GetParent(dep);
            }
            if (dep == null)
                return;

            if (dep is DataGridRow)
            {
                TaskConfig selectedTask = ((TaskConfig)((DataGridRow)dep).Item);
                int selectedTaskOrder = selectedTask.OrderID;

                // OrderID 1 is the first task, so it cannot move up.
                if (selectedTaskOrder <= 1)
                    return;

                // setting a temp orderID value of -1 that is later changed
                for (int i = 0; i < userTasks.Count; i++)
                {
                    // Mirror of moveDownTask. Example: moving 3 gives 3 to -1, 2 to 3, then -1 to
                    // 2, and the task is reselected at 2.
                    if (userTasks[i].OrderID == selectedTaskOrder)
                    {
                        userTasks[i].OrderID = -1;
                        break;
                    }
                }

                // switching the two tasks' orderIDs
                for (int i = 0; i < userTasks.Count; i++)
                {
                    if (userTasks[i].OrderID == selectedTaskOrder - 1)
                    {
                        userTasks[i].OrderID = selectedTaskOrder;
                        break;
                    }
                }

                for (int i = 0; i < userTasks.Count; i++)
                {
                    if (userTasks[i].OrderID == -1)
                    {
                        userTasks[i].OrderID = selectedTaskOrder - 1;
                        break;
                    }
                }

                refreshUI(selectedTaskOrder - 1);
                utils.writeConfigs(userTasks, appSettings, false);
            }
        }

        private void resetTask(object sender, RoutedEventArgs e)
        {
            DependencyObject dep = sender as Visual;
            while ((dep != null) && !(dep is DataGridRow))
            {
                dep = VisualTreeHelper.GetParent(dep);
            }
            if (dep == null)
                return;

            if (dep is DataGridRow)
            {
                int selectedTaskID = ((TaskConfig)(((DataGridRow)dep).Item)).ID;
                for (int i = 0; i < userTasks.Count; i++)
                {
                    if (userTasks[i].ID == selectedTaskID)
                    {
                        // Toggles activation. An active task, or an errored one with
                        // DeactivateOnError set to "False", becomes Inactive with NextRun "-".
                        // Anything else becomes Active, has every trigger's NextRun cleared and
                        // goes through runAllTriggers again.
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
                        // The status message is cleared in both directions. Nothing here calls
                        // refreshUI; the change is saved and sent to the service.
                        userTasks[i].StatusMessage = "-";
                        break;
                    }
                }
                utils.writeConfigs(userTasks, appSettings, false);
                utils.notifyService(appSettings);
            }
        }

        private void renameTask(object sender, RoutedEventArgs e)
        {
            // Makes the third entry of SelectedCells current and puts the grid into edit mode on
            // it.
            TaskList.CurrentCell = TaskList.SelectedCells[2];
            TaskList.BeginEdit();
        }

        private async void runSelectedTask(object sender, RoutedEventArgs e)
        {
            DependencyObject dep = sender as Visual;
            while ((dep != null) && !(dep is DataGridRow))
            {
                dep = VisualTreeHelper.GetParent(dep);
            }
            if (dep == null)
                return;

            if (dep is DataGridRow)
            {
                DataGridRow dataGridRow = (DataGridRow)dep;
                TaskConfig selectedTask = (TaskConfig)dataGridRow.Item;
                // The grid shows "In execution" until the scheduler updates the task. Task.Run
                // unwraps the task returned by runTaskAsync, so the await ends when that run
                // finishes, off the UI thread.
                selectedTask.NextRun = "In execution";
                await Task.Run(() => { return scheduler.runTaskAsync(selectedTask, true); });
            }
        }

        private async void removeTask(object sender, RoutedEventArgs e)
        {
            Visual vis = sender as Visual;
            // Walks up through Visual parents. The confirmation dialog is shown only once the
            // containing row is found.
            while (vis != null)
            {
                if (vis is DataGridRow)
                {
                    var dContext = new DialogContent();
                    dContext.Header = "Delete selected task?";
                    var result = await DialogHost.Show(dContext, "mainWindowHost");
                    // uiResponse is only true if the user's confirm button ran setUIResponse. Any
                    // other way of closing the dialog leaves it false and deletes nothing.
                    if (!uiResponse)
                    {
                        break;
                    }
                    uiResponse = false;

                    DataGridRow dataGridRow = (DataGridRow)vis;
                    int selectedTaskID = ((TaskConfig)(dataGridRow.Item)).ID;
                    int selectedTaskOrderID = ((TaskConfig)(dataGridRow.Item)).OrderID;
                    for (int i = 0; i < userTasks.Count; i++)
                    {
                        // Later tasks shift down one to close the gap before the task itself is
                        // removed by ID.
                        if (userTasks[i].OrderID > selectedTaskOrderID)
                        {
                            userTasks[i].OrderID = userTasks[i].OrderID - 1;
                        }
                    }
                    for (int i = 0; i < userTasks.Count; i++)
                    {
                        if (userTasks[i].ID == selectedTaskID)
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

        private async void removeTasks(object sender, RoutedEventArgs e)
        {
            try
            {
                var selectedTasks = TaskList.SelectedItems.OfType<TaskConfig>().ToList();
                if (selectedTasks.Count > 0)
                {
                    var dContext = new DialogContent();
                    dContext.Header = "Delete selected task(s)?";
                    var result = await DialogHost.Show(dContext, "mainWindowHost");
                    // One confirmation covers all selected rows. The renumbering follows the same
                    // pattern as mainGridKeyPreview, where each pass sees the OrderIDs already
                    // shifted by earlier passes.
                    if (uiResponse)
                    {
                        uiResponse = false;
                        for (int x = 0; x < selectedTasks.Count; x++)
                        {
                            int id = selectedTasks[x].ID;
                            int orderId = selectedTasks[x].OrderID;
                            for (int i = 0; i < userTasks.Count; i++)
                            {
                                if (userTasks[i].OrderID > orderId)
                                {
                                    userTasks[i].OrderID = userTasks[i].OrderID - 1;
                                }
                            }
                            for (int i = 0; i < userTasks.Count; i++)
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
            catch (Exception ex) { }
        }

        private async void runSelectedMethod(object sender, RoutedEventArgs e)
        {
            DependencyObject dep = sender as Visual;
            while ((dep != null) && !(dep is DataGridRow))
            {
                dep = VisualTreeHelper.GetParent(dep);
            }
            if (dep == null)
                return;

            if (dep is DataGridRow)
            {
                DataGridRow dataGridRow = (DataGridRow)dep;
                // Rows in this grid hold a Method, not a TaskConfig, so this handler belongs to a
                // per-method grid inside a task's details. The whole task list is saved after the
                // method finishes.
                Method selectedMethod = (Method)dataGridRow.Item;
                selectedMethod.Status = "In execution";
                await Task.Run(() => { return scheduler.runMethodAsync(selectedMethod); });
                utils.writeConfigs(userTasks, appSettings, false);
            }
        }

        public void refreshUI(int orderID = 0)
        {
            // Queued with BeginInvoke, so it can be called from any thread and returns before the
            // grid actually updates. The work runs later on the UI thread.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                TaskList.ItemsSource = userTasks;
                // A sort description is added on every call. Failures while adding it are ignored.
                try { TaskList.Items.SortDescriptions.Add(new SortDescription("OrderID", ListSortDirection.Ascending)); }
                catch (Exception ex) { }
                // OrderID 0 means select nothing. Otherwise the first row with that OrderID is
                // selected and scrolled into view.
                if (orderID != 0)
                {
                    for (int i = 0; i < TaskList.Items.Count; i++)
                    {
                        if (((tasker.TaskConfig)(TaskList.Items[i])).OrderID == orderID)
                        {
                            object item = TaskList.Items[i];
                            TaskList.SelectedIndex = i;
                            TaskList.ScrollIntoView(item);
                            break;
                        }
                    }
                }
                // Next run times are recomputed after every refresh, on the UI thread.
                scheduler.setTaskNextRunTimes();
            }));
        }

        void resetSelectedMethod(object sender, RoutedEventArgs e)
        {
            // Only run this code if resetSelectedMethod action comes from within a row of the data grid
            DependencyObject dep = sender as Visual;
            while ((dep != null) && !(dep is DataGridRow))
            {
                dep = VisualTreeHelper.GetParent(dep);
            }
            if (dep == null)
                return;

            if (dep is DataGridRow)
            {
                DataGridRow dataGridRow = (DataGridRow)dep;
                Method selectedMethod = (Method)dataGridRow.Item;
                // Forces the method back to Active, refreshes the rows and re-opens the details of
                // the selected row so the method grid stays visible.
                selectedMethod.Status = "Active";
                TaskList.Items.Refresh();
                TaskList.SetDetailsVisibilityForItem(TaskList.SelectedItem, Visibility.Visible);
                utils.writeConfigs(userTasks, appSettings, false);
            }
        }

        public void showAbout(object sender, RoutedEventArgs e)
        {
            About about = new About();
            about.licenseText.Text = getLicenseText();
            // Shows the major.minor version with the process bitness, formatted invariantly so the
            // decimal separator is always a dot.
            if (Environment.Is64BitProcess)
            {
                about.appVersionText.Content = "Version " + appVersion.ToString(CultureInfo.InvariantCulture) + " (64bit)";
            }
            else
            {
                about.appVersionText.Content = "Version " + appVersion.ToString(CultureInfo.InvariantCulture) + " (32bit)";
            }
            about.ShowDialog();
        }

        public void showHelp(object sender, RoutedEventArgs e)
        {
            try
            {
                // A URL passed to Process.Start opens in the system's default handler. Any failure
                // is ignored.
                Process.Start("https://updates.example/how-to.html");
            }
            catch (Exception ex) { }
        }

        public void showDonate(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start("https://updates.example/donate.html");
            }
            catch (Exception ex) { }
        }

        public async void showLicense(object sender, EventArgs e)
        {
            // Without license.txt the license dialog is shown and awaited. Its accept and decline
            // handlers either create the file or exit.
            if (!File.Exists(exePath + "\\config\\license.txt"))
            {
                var result = await DialogHost.Show(new DialogContent { Header = getLicenseText() }, "licenseHost");
            }
            else
            {
                // The startup tip appears at most once: startup.txt is created before the dialog
                // opens. It also waits until at least one full day has passed since license.txt
                // was created, and is skipped when update notifications are off.
                if (!File.Exists(exePath + "\\config\\startup.txt") && appSettings.dontNotifyUpdates == false)
                {
                    bool showTip = false;
                    if (File.Exists(exePath + "\\config\\license.txt"))
                    {
                        if ((DateTime.Now - File.GetCreationTime(exePath + "\\config\\license.txt")).TotalDays >= 1)
                        {
                            showTip = true;
                        }
                    }
                    if (showTip)
                    {
                        var dContext = new DialogContent();
                        dContext.Header = "CalvaRex at Windows startup";
                        dContext.Subheader = "Many thanks for using CalvaRex!" + Environment.NewLine + Environment.NewLine + "Would you like to set the app to run at Windows startup?";
                        File.CreateText(exePath + "\\config\\startup.txt");
                        var result = await DialogHost.Show(dContext, "startupHost");
                    }
                }
            }

            // The update check always runs after the license or tip dialog has closed, with null
            // arguments so it behaves as the automatic check.
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                checkVersion(null, null);
            }));
        }

        private void setFirstStartupParameters()
        {
            // Runs only before the license has been accepted, which in practice means on first
            // launch.
            if (!File.Exists(exePath + "\\config\\license.txt"))
            {
                try
                {
                    // Change EXEPATH to the real path of the executable
                    for (int i = 0; i < userTasks.Count; i++)
                    {
                        for (int j = 0; j < userTasks[i].Methods.Count; j++)
                        {
                            for (int k = 0; k < userTasks[i].Methods[j].Parameters.Count; k++)
                            {
                                // Replaces the placeholder EXEPATH followed by a backslash with
                                // exePath, which already ends in a separator. Example:
                                // EXEPATH\\data\\in.csv becomes exePath followed by data\\in.csv.
                                userTasks[i].Methods[j].Parameters[k] = userTasks[i].Methods[j].Parameters[k].Replace("EXEPATH\\", exePath);
                            }
                        }
                        for (int j = 0; j < userTasks[i].Triggers.Count; j++)
                        {
                            for (int k = 0; k < userTasks[i].Triggers[j].Parameters.Count; k++)
                            {
                                userTasks[i].Triggers[j].Parameters[k] = userTasks[i].Triggers[j].Parameters[k].Replace("EXEPATH\\", exePath);
                                // Any trigger parameter containing a slash is taken as a
                                // day/month/year date and rewritten in the local short date
                                // format. A slash value that is not such a date throws and ends
                                // the whole rewrite.
                                if (userTasks[i].Triggers[j].Parameters[k].Contains('/'))
                                {
                                    DateTime d = DateTime.ParseExact(userTasks[i].Triggers[j].Parameters[k], "dd/MM/yyyy", CultureInfo.InvariantCulture);
                                    userTasks[i].Triggers[j].Parameters[k] = d.ToShortDateString();
                                }
                            }
                        }
                        // LastRun is reset so first-run tasks show no previous execution.
                        userTasks[i].LastRun = "-";
                    }
                    utils.writeConfigs(userTasks, appSettings, false);

                    for (int i = 0; i < userODBCAccounts.Count; i++)
                    {
                        userODBCAccounts[i].ConnectionString = userODBCAccounts[i].ConnectionString.Replace("EXEPATH\\", exePath);
                    }

                    utils.writeODBCConfigs(userODBCAccounts, appSettings);
                }
                catch (Exception ex) { }
            }
        }

        void setUIResponse(object sender, RoutedEventArgs e)
        {
            // Closes the open dialog and records a confirmation. Callers awaiting DialogHost.Show
            // read and reset the flag.
            DialogHost.CloseDialogCommand.Execute(null, null);
            uiResponse = true;
        }

        void setTaskResult(int id, MethodResult result)
        {
            for (int i = 0; i < userTasks.Count; i++)
            {
                if (userTasks[i].ID == id)
                {
                    // Copies the method result into the matching task and stamps LastRun with the
                    // current local time. An unknown id changes nothing.
                    userTasks[i].Status = result.Status;
                    userTasks[i].StatusMessage = result.ErrorMessage;
                    userTasks[i].LastRun = DateTime.Now.ToString();
                    break;
                }
            }
        }

        private void showHideDetails(object sender, RoutedEventArgs e)
        {
            // Only run this code if showHideDetails action comes from within a row of the data grid
            DependencyObject dep = sender as Visual;
            while ((dep != null) && !(dep is DataGridRow))
            {
                dep = VisualTreeHelper.GetParent(dep);
            }
            if (dep == null)
                return;

            var dataGridRow = (DataGridRow)dep;
            // Toggles the row's details area, which holds its per-method grid.
            if (dataGridRow.DetailsVisibility == System.Windows.Visibility.Collapsed)
            {
                dataGridRow.DetailsVisibility = System.Windows.Visibility.Visible;
            }
            else
            {
                dataGridRow.DetailsVisibility = System.Windows.Visibility.Collapsed;
            }
        }

        public async void startProcessDialog(object sender, RoutedEventArgs e)
        {
            var dContext = new DialogContent();
            // The prompt names the scheduler or the service depending on the mode, and start or
            // stop depending on whether scheduling is marked running. The service case adds a note
            // about admin rights.
            string runLocation = "scheduler";
            if (appSettings.runAsService)
            {
                runLocation = "service";
            }
            if (!scheduler.schedulerRunning)
            {
                dContext.Header = "Start " + runLocation + "?";
            }
            else
            {
                dContext.Header = "Stop " + runLocation + "?";
            }
            if (runLocation == "service")
            {
                dContext.Subheader = "Admin rights are needed to do this";
            }
            var result = await DialogHost.Show(dContext, "mainWindowHost");
            if (uiResponse)
            {
                uiResponse = false;
                startProcess(null, null);
            }
        }

        public async void startProcess(object sender, RoutedEventArgs e)
        {
            // Closes any open dialog first, because this runs both from the confirmation dialog
            // and directly from handleStartupParams.
            DialogHost.CloseDialogCommand.Execute(null, null);
            if (!scheduler.schedulerRunning)
            {
                // Start task execution
                bool success = false;
                // In-process mode starts the scheduler directly and always counts as success.
                if (!appSettings.runAsService)
                {
                    scheduler.startScheduler();
                    success = true;
                }
                else
                {
                    // Service mode needs the service to be installed. A service that is not
                    // running is started, and one that is already running counts as started.
                    if (utils.checkIfServiceInstalled())
                    {
                        bool serviceStarted = true;
                        if (!utils.isServiceRunning())
                        {
                            serviceStarted = utils.startService(exePath + "\\config\\", scheduler);
                        }
                        else
                        {
                            serviceStarted = true;
                        }

                        if (serviceStarted)
                        {
                            // With the service doing the work, the status-polling loop starts and
                            // schedulerRunning is set by hand so the UI and the polling loop treat
                            // scheduling as running.
                            startConfigMonitor();
                            scheduler.schedulerRunning = true;
                            success = true;
                        }
                    }
                }

                if (success)
                {
                    startStopProcess.Content = "Stop scheduling";
                    startStopProcess.Background = new SolidColorBrush(Colors.IndianRed);
                    startStopProcess.BorderBrush = new SolidColorBrush(Colors.IndianRed);
                }
                else
                {
                    // A failed start is only reported in service mode. A missing service also ends
                    // here.
                    if (appSettings.runAsService)
                    {
                        try
                        {
                            var dContext = new DialogContent();
                            dContext.Header = "Unable to start CalvaRex service";
                            dContext.Subheader = "You likely need to start the application with admin rights to run scheduling as service.";
                            var result = await DialogHost.Show(dContext, "notificationHost");
                        }
                        catch (Exception ex) { }
                    }
                }
            }
            else
            {
                // Stop task execution
                bool success = false;
                if (!appSettings.runAsService)
                {
                    scheduler.stopScheduler();
                    success = true;
                }
                else
                {
                    // Stopping in service mode depends on stopService's result. If it fails, the
                    // button and schedulerRunning are left unchanged.
                    success = utils.stopService();
                }

                if (success)
                {
                    scheduler.schedulerRunning = false;
                    startStopProcess.Content = "Start scheduling";
                    startStopProcess.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#4CAF50"));
                    startStopProcess.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#4CAF50"));
                }
            }
        }

        private void setWinStartup(object sender, RoutedEventArgs e)
        {   
            try
            {
                // Called from the startup tip dialog. It writes the registry entry, records the
                // choice in settings and closes the dialog. Any failure leaves the dialog open.
                utils.setStartupInRegistry(true);
                appSettings.runAtStartup = true;
                utils.writeAppConfigs(exePath + "\\config\\", appSettings);
                DialogHost.CloseDialogCommand.Execute(null, null);
            }
            catch (Exception ex) { }
        }

        public async void startConfigMonitor()
        {
            // One polling loop serves every start; it does nothing while scheduling is stopped.
            if (configMonitorStarted)
            {
                return;
            }
            configMonitorStarted = true;
            // The loop never ends, so this await never completes and the method stays pending for
            // the window's lifetime.
            await Task.Run(() => { return updateUIService(); });
        }

        /// <summary>
        /// Runs on a thread-pool thread from startConfigMonitor and contains no await, so it blocks
        /// that thread with Thread.Sleep between passes, once per second.
        /// </summary>
        async Task<int> updateUIService()
        {
            while (true)
            {
                // A configsPath containing "(same as" is treated as pointing to the app's own
                // config folder rather than a real path.
                if (!appSettings.configsPath.Contains("(same as"))
                {
                    configsPath = appSettings.configsPath;
                }
                else
                {
                    configsPath = AppDomain.CurrentDomain.BaseDirectory + "\\config\\";
                }
                if (File.Exists(configsPath + "configService.xml"))
                {
                    // If GetLastWriteTime throws, d stays at an early fixed date, so the
                    // comparison below fails and nothing is read.
                    DateTime d = new DateTime(1900, 12, 31);
                    try { d = File.GetLastWriteTime(configsPath + "configService.xml"); }
                    catch (Exception ex) { }

                    // lastModifiedConfigs only advances while scheduling is marked running. A
                    // write made while stopped is therefore picked up on the first pass after
                    // scheduling starts again.
                    if (d > lastModifiedConfigs && scheduler.schedulerRunning)
                    {
                        lastModifiedConfigs = d;
                        var svcConfigs =  utils.readConfigs(appSettings, true);
                        // The task list is changed on the UI thread, so it is read and updated there.
                        this.Dispatcher.Invoke(new Action(() =>
                        {
                            for (int i = 0; i < svcConfigs.Count; i++)
                            {
                                for (int x = 0; x < userTasks.Count; x++)
                                {
                                    if (userTasks[x].ID == svcConfigs[i].ID)
                                    {
                                        // Tasks the user set Inactive keep their local state.
                                        // Every other matched task takes the service's status,
                                        // message, last run and next run. Service tasks with no
                                        // matching ID are ignored.
                                        if (userTasks[x].Status != "Inactive")
                                        {
                                            userTasks[x].Status = svcConfigs[i].Status;
                                            userTasks[x].StatusMessage = svcConfigs[i].StatusMessage;
                                            userTasks[x].LastRun = svcConfigs[i].LastRun;
                                            userTasks[x].NextRun = svcConfigs[i].NextRun;
                                        }
                                        break;
                                    }
                                }
                            }
                        }));
                    }
                }
                Thread.Sleep(1000);
            }
        }

        private async void updateVersionButton(object sender, RoutedEventArgs e)
        {
            DialogHost.CloseDialogCommand.Execute(null, null);
            // The progress dialog is not awaited, so it stays open while the download runs on a
            // thread-pool thread.
            var result = DialogHost.Show(new DialogContent(), "progressHost");
            bool updateStarted = await Task.Run(() => { return updateVersion(); });
            if (updateStarted)
            {
                // On success the process exits at once, so the batch file or installer can replace
                // the files while the app is gone.
                windowClose(null, new RoutedEventArgs());
            }
            else
            {
                DialogHost.CloseDialogCommand.Execute(null, null);
                var dContext = new DialogContent();
                dContext.Header = "Unable to update CalvaRex";
                dContext.Subheader = "The new version could not be downloaded or unpacked. Please try again later.";
                await DialogHost.Show(dContext, "notificationHost");
            }
        }

        async Task<bool> updateVersion()
        {
            try
            {
                // Copies next to the executable use an update folder under the app root, and
                // installed copies use a folder in the temp path. Any previous contents are
                // deleted first.
                string updateDir = exePath + "\\update\\";
                if (installedVersion)
                {
                    updateDir = Path.GetTempPath() + "\\calvarex\\";
                }
                if (Directory.Exists(updateDir))
                {
                    utils.deleteDirectory(updateDir);
                }
                Directory.CreateDirectory(updateDir);

                string uri = "";
                // The package is chosen by process bitness and install type: a zip for copies next
                // to the executable, an installer for installed copies.
                if (!Environment.Is64BitProcess)
                {
                    if (!installedVersion) { uri = @"https://updates.example/release/CalvaRex.zip"; }
                    else { uri = @"https://updates.example/release/CalvaRex_x86.msi"; }
                }
                else
                {
                    if (!installedVersion) { uri = @"https://updates.example/release/x64/CalvaRex.zip"; }
                    else { uri = @"https://updates.example/release/x64/CalvaRex_x64.msi"; }
                }

                using (var client = new WebClient())
                {
                    System.Net.ServicePointManager.Expect100Continue = true;
                    System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                    if (!installedVersion) { client.DownloadFile(uri, updateDir + "CalvaRex.zip"); }
                    else { client.DownloadFile(uri, updateDir + "CalvaRex.msi"); }
                    client.Dispose();
                }

                try
                {
                    // The service is stopped and uninstalled before any files are replaced.
                    // Failures here are ignored and the update continues.
                    if (utils.checkIfServiceInstalled())
                    {
                        if (utils.isServiceRunning())
                        {
                            utils.stopService();
                        }
                        utils.uninstallService();
                    }
                }
                catch (Exception ex) { }

                if (!installedVersion)
                {
                    // Create unzip file task
                    Method newMethod = new Method();
                    newMethod.Type = "Unzip file";

                    // Parameter layout passed to zipUnzipFile: an empty first slot, the zip path,
                    // the destination folder and an empty last slot. Only a Status of "Error"
                    // counts as failure.
                    newMethod.Parameters = new ObservableCollection<string>();
                    newMethod.Parameters.Add("");
                    newMethod.Parameters.Add(updateDir + "CalvaRex.zip");
                    newMethod.Parameters.Add(updateDir + "newVersion");
                    newMethod.Parameters.Add("");

                    if (methods.zipUnzipFile(newMethod).Status == "Error")
                    {
                        return false;
                    }

                    // Create file that switches app files with new version in a separate process after app has closed
                    StreamWriter sW = new StreamWriter(updateDir + "updateVersion.bat");
                    sW.WriteLine("@echo off");

                    // Wait 5 seconds for this app to close
                    sW.WriteLine("ping 127.0.0.1 -n 5 > nul");

                    // Ensure the config folder isn't copied
                    sW.WriteLine("RENAME \"" + exePath + "\\config\" \"config_original\"");

                    // Copy files from update directory
                    sW.WriteLine("Xcopy \"" + updateDir + "newVersion\" \"" + exePath.TrimEnd('\\') + "\" /s /e /y");

                    // Remove broken config directory
                    sW.WriteLine("rmdir /s /q \"" + exePath + "\\config\"");

                    // Restor original config directory
                    sW.WriteLine("RENAME \"" + exePath + "\\config_original\" \"config\"");

                    // Start app again
                    sW.WriteLine("start /d \"" + exePath + "\" CalvaRex.exe");
                    sW.Close();

                    Process process = new Process();
                    ProcessStartInfo si = new ProcessStartInfo(updateDir + "updateVersion.bat");
                    si.WindowStyle = ProcessWindowStyle.Minimized;
                    process.StartInfo = si;
                    // The script is only started here. It runs on its own after this process
                    // exits, and true is returned as soon as it is launched.
                    process.Start();
                }
                else
                {
                    Process process = new Process();
                    // Installed copies start the downloaded installer through the shell and leave
                    // the rest to it.
                    ProcessStartInfo si = new ProcessStartInfo(updateDir + "CalvaRex.msi");
                    si.WindowStyle = ProcessWindowStyle.Normal;
                    process.StartInfo = si;
                    process.Start();
                }
                return true;
            }
            catch (Exception e) { return false; }
        }

        private void windowMinimize(object sender, RoutedEventArgs e)
        {
            // Minimizing triggers OnStateChanged, which hides the window into the tray.
            WindowState = System.Windows.WindowState.Minimized;
        }

        /// <summary>
        /// Expands without using the Maximized state: the Normal window is sized to the work area
        /// so the taskbar stays visible. windowMaxNormal's text "2" marks the expanded state, and
        /// anything else counts as normal.
        /// </summary>
        private void windowMaximize(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.Screen activeScreenInfo = System.Windows.Forms.Screen.FromHandle(new System.Windows.Interop.WindowInteropHelper(this).Handle);
            // MaxHeight is capped at the active screen's working area height before any resize.
            MaxHeight = activeScreenInfo.WorkingArea.Height;
            if (windowMaxNormal.Text == "2")
            {
                windowMaxNormal.Text = "1";
                Width = previousWidth;
                Height = previousHeight;
                this.WindowState = System.Windows.WindowState.Normal;
            }
            else
            {
                windowMaxNormal.Text = "2";
                previousWidth = Width;
                previousHeight = Height;
                // If the current size already equals the work area, for example after a size
                // restored from settings, restoring would do nothing visible. The restore size
                // therefore falls back to 1400 by 500.
                if (previousWidth == SystemParameters.WorkArea.Width && previousHeight == SystemParameters.WorkArea.Height)
                {
                    previousWidth = 1400;
                    previousHeight = 500;
                }
                // Width and height come from the primary work area, and the position from the
                // screen the window is on.
                Width = System.Windows.SystemParameters.WorkArea.Width;
                Height = System.Windows.SystemParameters.WorkArea.Height;
                Left = activeScreenInfo.WorkingArea.Left;
                Top = activeScreenInfo.WorkingArea.Top;
                this.WindowState = System.Windows.WindowState.Normal;
            }
        }

        private void windowClose(object sender, RoutedEventArgs e)
        {
            // The size is saved so the constructor can restore it on the next launch. An expanded
            // window saves the work-area size, which the constructor recognises.
            appSettings.windowHeight = this.Height;
            appSettings.windowWidth = this.Width;
            utils.writeAppConfigs(exePath + "\\config\\", appSettings);
            nIcon.Visible = false;
            nIcon.Dispose();
            // Environment.Exit ends the process with code 1 straight away, without stopping the
            // service.
            Environment.Exit(1);
        }

        private void windowCloseNotifyIcon(object sender, EventArgs e)
        {
            // Tray Exit stops a running service before exiting but, unlike windowClose, does not
            // save the window size.
            nIcon.Visible = false;
            nIcon.Dispose();
            if (utils.isServiceRunning())
            {
                utils.stopService();
            }
            Environment.Exit(1);
        }
    }
}
