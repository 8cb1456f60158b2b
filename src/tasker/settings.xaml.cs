/*
 * Edits application settings and collects the choices in one AppSettings object, which is read and
 * replaced through windowOut. Checkbox handlers copy their state into that object as they are
 * clicked, and the theme is applied at once. Startup registration and service install or uninstall
 * act on the system immediately through UtilLibrary, showing a dialog in the settingsHost dialog
 * host when they fail. windowClose stores the config folder just before closing.
 */
using System;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using MaterialDesignThemes.Wpf;
using System.Windows.Controls;
using System.Windows.Forms;
using Button = System.Windows.Controls.Button;
using Application = System.Windows.Application;
using CalvaRex;

namespace tasker
{
    public partial class Settings : System.Windows.Window
    {
        /// <summary>
        /// Holds every choice made in this window; fields no handler touches keep whatever the
        /// object held when created or assigned.
        /// </summary>
        private AppSettings newAppSettings = new AppSettings();
        UtilLibrary utils = new UtilLibrary();

        public Settings()
        {
            MaterialDesignThemes.Wpf.Transitions.TransitionAssist.SetDisableTransitions(this, true);
            InitializeComponent();

            WindowStartupLocation = WindowStartupLocation.Manual;

            // Places the window 40 units right of and 80 below the main window's top-left corner,
            // so a main window at (100, 50) puts this one at (140, 130);
            // Application.Current.MainWindow must be set.
            Left = Application.Current.MainWindow.Left + 40;
            Top = Application.Current.MainWindow.Top + 80;
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            this.DragMove();
        }

        public void openFileDialogButton(object sender, RoutedEventArgs e)
        {
            var folderDialog = new FolderBrowserDialog();
            DialogResult result = folderDialog.ShowDialog();
            // Compares the result's name with "OK", so cancelling or closing the dialog leaves the
            // current path text unchanged.
            if (result.ToString() == "OK")
            {
                this.configPath.Text = folderDialog.SelectedPath;
            }
        }

        /// <summary>
        /// Adds or removes the startup entry to match the startupRun checkbox, and records
        /// runAtStartup only when UtilLibrary reports success.
        /// </summary>
        private async void registerInStartup(object sender, RoutedEventArgs e)
        {
            try
            {
                UtilLibrary utils = new UtilLibrary();

                using RegistryKey key = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true);

                if (this.startupRun.IsChecked == true)
                {
                    if (utils.setStartupInRegistry(true))
                    {
                        this.newAppSettings.runAtStartup = true;
                    }
                    else
                    {
                        // Failures are thrown so they reach the same catch as errors from opening
                        // the Run key, and runAtStartup keeps its earlier value.
                        throw new Exception("Error adding to registry");
                    }
                }
                else
                {
                    if (utils.setStartupInRegistry(false))
                    {
                        this.newAppSettings.runAtStartup = false;
                    }
                    else
                    {
                        throw new Exception("Error removing from registry");
                    }
                }
            }
            catch (Exception E)
            {
                // Any exception, including one from the registry, is reported as a permissions
                // problem.
                await DialogHost.Show(new DialogContent()
                {
                    Header = "Unable to set CalvaRex to run at startup",
                    Subheader = "It seems that you don't have sufficient permissions to set CalvaRex to start at computer startup. Please contact your administrator."
                }, "settingsHost");
            }
        }

        private void scheduleAtStart(object sender, RoutedEventArgs e)
        {
            // IsChecked is a nullable bool, so an indeterminate (null) state counts as unchecked.
            if (this.startupScheduling.IsChecked == true)
            {
                this.newAppSettings.runSchedulingAtStart = true;
            }
            else
            {
                this.newAppSettings.runSchedulingAtStart = false;
            }
        }

        private void setNotifyUpdates(object sender, RoutedEventArgs e)
        {
            // The checkbox has the opposite sense of the stored flag: checked means updates are
            // notified, so dontNotifyUpdates becomes false.
            if (this.notifyUpdates.IsChecked == true)
            {
                this.newAppSettings.dontNotifyUpdates = false;
            }
            else
            {
                this.newAppSettings.dontNotifyUpdates = true;
            }
        }

        private void setTheme(object sender, RoutedEventArgs e)
        {
            if (this.darkTheme.IsChecked == true)
            {
                this.newAppSettings.darkTheme = true;
            }
            else
            {
                this.newAppSettings.darkTheme = false;
            }

            // Applies the theme immediately rather than when the window closes.
            utils.setTheme(this.newAppSettings.darkTheme);
        }

        /// <summary>
        /// Checking serviceRun installs the service if it is missing, and records runAsService only
        /// when a second check confirms the install. Unchecking only clears the flag and leaves an
        /// installed service in place.
        /// </summary>
        private async void runAsService(object sender, RoutedEventArgs e)
        {
            
            if (this.serviceRun.IsChecked == true)
            {
                // Awaited, so nothing is installed until the user dismisses the note.
                await DialogHost.Show(new DialogContent()
                {
                    Header = "*** Important note ***",
                    Subheader = "In order to run CalvaRex as a service you need administrator previliges. You need to start the app as admin to enable the service.\r\n\r\nThis is a beta feature and some actions may not work as expected. Run at your own risk. \r\n\r\nThe following funcitionalities are known to be limited:\r\n - Certain MS Office automation tasks may not work\r\n - Email account password encriptions are specific to user accounts. Therefore when running as local admin, emails may not work\r\n - Notification messages do not work\r\n\r\nFinally, if you no longer use CalvaRex, please make sure to uninstall the service from the settings menu.\r\n\r\nPlease proceed with caution!"
                }, "settingsHost");

                // A true return from installService is not enough on its own:
                // checkIfServiceInstalled must confirm it. Either failure unticks the checkbox and
                // clears the flag.
                if (!utils.checkIfServiceInstalled())
                {
                    if (utils.installService())
                    {
                        if (utils.checkIfServiceInstalled())
                        {
                            this.serviceStatus.Content = "Installed";
                            this.newAppSettings.runAsService = true;
                        }
                        else { this.newAppSettings.runAsService = false; this.serviceRun.IsChecked = false; }
                    }
                    else { this.newAppSettings.runAsService = false; this.serviceRun.IsChecked = false; }
                }
                else
                {
                    this.newAppSettings.runAsService = true;
                }
            }
            else
            {
                this.newAppSettings.runAsService = false;
            }

        }
        private void windowClose(object sender, RoutedEventArgs e)
        {
            // If reading the text throws, for instance on a null Text, the default placeholder is
            // stored instead.
            try
            {
                // Any text containing "(same as" is normalised to "(same as exe path)", so an
                // edited entry such as "(same as exe path) x" still counts as the default; other
                // text is stored as the folder path.
                if (!this.configPath.Text.Contains("(same as"))
                {
                    this.newAppSettings.configsPath = this.configPath.Text;
                }
                else
                {
                    this.newAppSettings.configsPath = "(same as exe path)";
                }
            }
            catch (Exception) { this.newAppSettings.configsPath = "(same as exe path)"; }
                
            Close();

        }

        /// <summary>
        /// Updates only the status label and does not change runAsService or the checkbox.
        /// </summary>
        public void refreshServiceStatus(object sender, RoutedEventArgs e)
        {
            if (utils.checkIfServiceInstalled())
            {
                this.serviceStatus.Content = "Installed";
            } else
            {
                this.serviceStatus.Content = "Not installed";
            }
        }

        /// <summary>
        /// After the note this always calls installService, even when the service already exists.
        /// </summary>
        public async void installService(object sender, RoutedEventArgs e)
        {
            await DialogHost.Show(new DialogContent()
            {
                Header = "*** Important note ***",
                Subheader = "In order to run CalvaRex as a service you need administrator previliges. You need to start the app as admin to enable the service.\r\n\r\nThis is an beta feature and some actions may not work as expected. Run at your own risk. \r\n\r\nThe following funcitionalities are known to be limited:\r\n - Certain MS Office automation tasks may not work\r\n - Email account password encriptions are specific to user accounts. Therefore when running as local admin, emails may not work\r\n - Notification messages do not work\r\n\r\nFinally, if you no longer use CalvaRex, please make sure to uninstall the service from the settings menu.\r\n\r\nPlease proceed with caution!"
            }, "settingsHost");

            // The return value is ignored, and success is judged only by checkIfServiceInstalled
            // afterwards; on failure runAsService and the checkbox are left as they were.
            utils.installService();
            if (utils.checkIfServiceInstalled())
            {
                this.serviceStatus.Content = "Installed";
                this.serviceRun.IsChecked = true;
                this.newAppSettings.runAsService = true;
            }
            else
            {
                await DialogHost.Show(new DialogContent()
                {
                    Header = "Service couldn't be installed",
                    Subheader = "The install didn't succeed. You likely need to start CalvaRex with admin rights."
                }, "settingsHost");
                this.serviceStatus.Content = "Not installed";
            }
        }
        public async void uninstallService(object sender, RoutedEventArgs e)
        {
            // Success is judged by the service no longer being found; if it remains, the label
            // stays Installed and runAsService is left unchanged.
            utils.uninstallService();
            if (utils.checkIfServiceInstalled())
            {
                await DialogHost.Show(new DialogContent()
                {
                    Header = "Service couldn't be uninstalled",
                    Subheader = "The uninstall didn't succeed. You likely need to start CalvaRex with admin rights."
                }, "settingsHost");
                this.serviceStatus.Content = "Installed";
            }
            else
            {
                this.serviceStatus.Content = "Not installed";
                this.serviceRun.IsChecked = false;
                this.newAppSettings.runAsService = false;
            }
        }

        /// <summary>
        /// Opens the account dialog modally with the current logon prefilled, and does nothing when
        /// no service is installed.
        /// </summary>
        public void updateServiceUser(object sender, RoutedEventArgs e)
        {
            if (utils.checkIfServiceInstalled())
            {
                new ServiceAccountChange() { serviceUser = { Text = utils.getServiceLogon() } }.ShowDialog();
            }
        }
        
        /// <summary>
        /// Returns the collected settings; assigning replaces the object the handlers write to, so
        /// values set before the assignment are not carried over.
        /// </summary>
        public AppSettings windowOut
        {
            get { return this.newAppSettings; }
            set { this.newAppSettings = value; }
        }
    }
}
