/*
 * A settings dialog that gathers the user's choices into an AppSettings object, which the owner
 * reads through windowOut after the window closes. When the window loads, that object is rebuilt
 * from the controls' initial states. Each checkbox handler then overwrites its own field, and the
 * close handler writes the config path last. Startup registration, theme and Windows-service
 * install or uninstall take effect at once through UtilLibrary. Progress and error messages appear
 * in the named DialogHost instances "settingsHost" and "progressHostService". Service fields
 * follow what checkIfServiceInstalled reports after each operation, not the checkbox alone.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Threading.Tasks;
using MaterialDesignThemes.Wpf;
using MaterialDesignThemes.Wpf.Transitions;
using tasker;

namespace CalvaRex
{
    public partial class Settings : Window
    {
        // this allows the window to be dragged around by the mouse's left key
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            this.DragMove();
        }

        /// <summary>
        /// Read by the owner after this window closes; it starts from what the window shows when it
        /// opens (the owner's current settings) and takes what is changed here.
        /// </summary>
        public AppSettings windowOut
        {
            // Anything assigned here before the Loaded event fires is replaced when the window
            // loads.
            set { newAppSettings = value; }
            get { return newAppSettings; }
        }
        AppSettings newAppSettings = new AppSettings();
        UtilLibrary utils = new UtilLibrary();

        public Settings()
        {
            // Turns off the Material Design transition animations for this window's content.
            TransitionAssist.SetDisableTransitions(this, true);

            this.InitializeComponent();

            // Manual placement is needed for the Left and Top values below to take effect. For
            // example, a main window at (100, 50) puts this window at (140, 130).
            this.WindowStartupLocation = System.Windows.WindowStartupLocation.Manual;
            this.Left = System.Windows.Application.Current.MainWindow.Left + 40;
            this.Top = System.Windows.Application.Current.MainWindow.Top + 80;
            // Seeds the output from the controls as they stand after loading. AppSettings fields
            // not listed here keep their defaults. dontNotifyUpdates is the inverse of the
            // notifyUpdates box, so a checked box gives false.
            this.Loaded += (s, e) => newAppSettings = new AppSettings
            {
                configsPath = configPath.Text,
                runAtStartup = startupRun.IsChecked == true,
                runSchedulingAtStart = startupScheduling.IsChecked == true,
                darkTheme = darkTheme.IsChecked == true,
                dontNotifyUpdates = notifyUpdates.IsChecked != true,
                runAsService = serviceRun.IsChecked == true
            };
        }

        /// <summary>
        /// If the user cancels the dialog, the current path text stays unchanged.
        /// </summary>
        public void openFileDialogButton(object sender, RoutedEventArgs e)
        {
            FolderBrowserDialog folderDialog = new FolderBrowserDialog();
            if (folderDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                configPath.Text = folderDialog.SelectedPath;
        }

        /// <summary>
        /// Adds or removes the startup entry according to the checkbox's new state. An exception,
        /// or a false result turned into one, leads to the permissions dialog. In that case
        /// runAtStartup keeps its previous value.
        /// </summary>
        private async void registerInStartup(object sender, RoutedEventArgs e)
        {
            try
            {
                UtilLibrary startupUtils = new UtilLibrary();
                // opening the key for writing fails when the user lacks permissions; the key is closed again at once
                Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true)?.Dispose();
                // IsChecked is a bool?, so a null (indeterminate) state is handled as unchecked
                // and goes to removal.
                if (startupRun.IsChecked == true)
                {
                    if (startupUtils.setStartupInRegistry(true))
                        newAppSettings.runAtStartup = true;
                    else
                        throw new Exception("Error adding to registry");
                }
                else
                {
                    if (startupUtils.setStartupInRegistry(false))
                        newAppSettings.runAtStartup = false;
                    else
                        throw new Exception("Error removing from registry");
                }
            }
            catch (Exception)
            {
                await DialogHost.Show(new DialogContent
                {
                    Header = "Unable to set CalvaRex to run at startup",
                    Subheader = "It seems that you don't have sufficient permissions to set CalvaRex to start at computer startup. Please contact your administrator."
                }, "settingsHost");
            }
        }

        private void scheduleAtStart(object sender, RoutedEventArgs e)
        {
            // A null IsChecked counts as unchecked here, as it does in the other checkbox
            // handlers.
            if (startupScheduling.IsChecked == true)
                newAppSettings.runSchedulingAtStart = true;
            else
                newAppSettings.runSchedulingAtStart = false;
        }

        private void setNotifyUpdates(object sender, RoutedEventArgs e)
        {
            // The mapping is inverted: a checked box means updates are notified, so
            // dontNotifyUpdates becomes false.
            if (notifyUpdates.IsChecked == true)
                newAppSettings.dontNotifyUpdates = false;
            else
                newAppSettings.dontNotifyUpdates = true;
        }

        private void setTheme(object sender, RoutedEventArgs e)
        {
            if (darkTheme.IsChecked == true)
                newAppSettings.darkTheme = true;
            else
                newAppSettings.darkTheme = false;
            // Applies the theme right away so the change is visible. The field only records it for
            // the owner.
            utils.setTheme(newAppSettings.darkTheme);
        }

        /// <summary>
        /// Shows the awaited warning first, so nothing is installed until the user dismisses it. If
        /// the service already exists, only the flag is set. Otherwise it is installed and the
        /// result is checked.
        /// </summary>
        private async void runAsService(object sender, RoutedEventArgs e)
        {
            if (serviceRun.IsChecked == true)
            {
                await DialogHost.Show(new DialogContent
                {
                    Header = "*** Important note ***",
                    Subheader = "In order to run CalvaRex as a service you need administrator previliges. You need to start the app as admin to enable the service.\r\n\r\n"
                          +  "This is a beta feature and some actions may not work as expected. Run at your own risk. \r\n\r\nThe following funcitionalities are known to be limited:\r\n"
                          +  " - Certain MS Office automation tasks may not work\r\n"
                          +  " - Email account password encriptions are specific to user accounts. Therefore when running as local admin, emails may not work\r\n"
                          +  " - Notification messages do not work\r\n\r\n"
                          +  "Finally, if you no longer use CalvaRex, please make sure to uninstall the service from the settings menu.\r\n\r\n"
                          +  "Please proceed with caution!"
                }, "settingsHost");

                if (!utils.checkIfServiceInstalled())
                {
                    // Not awaited, so execution moves on to the install while this progress dialog
                    // stays open.
                    DialogHost.Show(new DialogContent()
                    {
                        Header = "Please wait until CalvaRex service is installed..."
                    }, "progressHostService");

                    // Runs the install off the UI thread so the progress dialog can still render.
                    await Task.Run(utils.installService);
                    DialogHost.CloseDialogCommand.Execute(null, null); // closing the last opened dialog host

                    // Success is judged by querying again for the service rather than by the
                    // install call itself. On failure the checkbox is cleared to match the flag.
                    if (utils.checkIfServiceInstalled())
                    {
                        serviceStatus.Content = "Installed";
                        newAppSettings.runAsService = true;
                    }
                    else
                    {
                        newAppSettings.runAsService = false;
                        serviceRun.IsChecked = false;
                    }
                }
                else
                    newAppSettings.runAsService = true;
            }
            else
                newAppSettings.runAsService = false;
        }

        // sets the windows output to any changes made
        // in this sub window
        private void windowClose(object sender, RoutedEventArgs e)
        {
            try
            {
                // Any text containing "(same as" is normalised to the exact placeholder. For
                // example, "(same as exe)" is stored as "(same as exe path)". Other text is stored
                // as typed.
                if(!configPath.Text.Contains("(same as"))
                    newAppSettings.configsPath = configPath.Text;
                else
                    newAppSettings.configsPath = "(same as exe path)";
            }
            catch(Exception)
            {
                // Any exception while reading the path falls back to the placeholder, so
                // configsPath is always set before closing.
                newAppSettings.configsPath = "(same as exe path)";
            }
            this.Close();
        }

        public void refreshServiceStatus(object sender, RoutedEventArgs e)
        {
            // Updates only the status label. No setting is changed here.
            if (utils.checkIfServiceInstalled())
                serviceStatus.Content = "Installed";
            else
                serviceStatus.Content = "Not installed";
        }

        /// <summary>
        /// Explicit install button. Unlike the checkbox path, it installs without first checking
        /// for an existing service, and on success it also checks the box.
        /// </summary>
        public async void installService(object sender, RoutedEventArgs e)
        {
            await DialogHost.Show(new DialogContent
            {
                Header = "*** Important note ***",
                Subheader = "In order to run CalvaRex as a service you need administrator previliges. You need to start the app as admin to enable the service.\r\n\r\n"
                      +  "This is an beta feature and some actions may not work as expected. Run at your own risk. \r\n\r\nThe following funcitionalities are known to be limited:\r\n"
                      +  " - Certain MS Office automation tasks may not work\r\n"
                      +  " - Email account password encriptions are specific to user accounts. Therefore when running as local admin, emails may not work\r\n"
                      +  " - Notification messages do not work\r\n\r\n"
                      +  "Finally, if you no longer use CalvaRex, please make sure to uninstall the service from the settings menu.\r\n\r\n"
                      +  "Please proceed with caution!"
            }, "settingsHost");

            DialogHost.Show(new DialogContent()
            {
                Header = "Please wait until CalvaRex service is installed..."
            }, "progressHostService");

            await Task.Run(utils.installService);
            DialogHost.CloseDialogCommand.Execute(null, null); // closing the last opened dialog host
            
            if (utils.checkIfServiceInstalled())
            {
                serviceStatus.Content = "Installed";
                serviceRun.IsChecked = true;
                newAppSettings.runAsService = true;
            }
            else
            {
                // Failure is shown in an awaited dialog, so the status label changes only after
                // the user dismisses it.
                await DialogHost.Show(new DialogContent
                {
                    Header = "Service couldn't be installed",
                    Subheader = "The install didn't succeed. You likely need to start CalvaRex with admin rights." + Environment.NewLine + Environment.NewLine
                            + "Additionally, you can check the service install logs under the /service/ folder of CalvaRex, file calvarexservice.installlog"
                }, "settingsHost");
                serviceStatus.Content = "Not installed";
            }
        }

        /// <summary>
        /// Uninstall shows no warning beforehand. The progress dialog is left open without awaiting
        /// while the removal runs in the background.
        /// </summary>
        public async void uninstallService(object sender, RoutedEventArgs e)
        {
            DialogHost.Show(new DialogContent()
            {
                Header = "Please wait until CalvaRex service is uninstalled..."
            }, "progressHostService");

            await Task.Run(utils.uninstallService);
            DialogHost.CloseDialogCommand.Execute(null, null); // closing the last opened dialog host
            
            // A service that still exists after the uninstall counts as a failure, so the status
            // and settings are left as installed.
            if (utils.checkIfServiceInstalled())
            {
                await DialogHost.Show(new DialogContent
                {
                    Header = "Service couldn't be uninstalled",
                    Subheader = "The uninstall didn't succeed. You likely need to start CalvaRex with admin rights."
                }, "settingsHost");
                serviceStatus.Content = "Installed";
            }
            else
            {
                serviceStatus.Content = "Not installed";
                serviceRun.IsChecked = false;
                newAppSettings.runAsService = false;
            }
        }

        /// <summary>
        /// Does nothing when no service is installed. Otherwise it opens the account dialog
        /// prefilled with the current logon, and ShowDialog blocks until that dialog closes.
        /// </summary>
        public void updateServiceUser(object sender, RoutedEventArgs e)
        {
            if (utils.checkIfServiceInstalled())
            {
                ServiceAccountChange userUpdate = new ServiceAccountChange();
                userUpdate.serviceUser.Text = utils.getServiceLogon();
                userUpdate.ShowDialog();
            }
        }
    }
}
