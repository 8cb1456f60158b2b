using System;
using System.Collections;
using System.Collections.Generic;
using System.ServiceProcess;
using System.ComponentModel;
using System.Configuration.Install;
using System.Management;
using System.Windows;
using System.IO;
using System.Windows.Forms;
using WindowsInput;
using WindowsInput.Native;
using Microsoft.Win32;
using tasker;

namespace CalvaRex
{
    [RunInstaller(true)]
    public class CalvaRexInstaller : Installer
    {
        private IContainer components;
        UtilLibrary utils = new UtilLibrary();
        public CalvaRexInstaller()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Override the 'Commit' method
        /// </summary>
        /// <param name="savedState"></param>
        public override void Commit(IDictionary savedState)
        {
            // We need to call the 'Base' Commit, which in turn will 
            // fire the 'Commit' event.
            base.Commit(savedState);
        }
        /// <summary>
        /// This runs after files are removed. Saying Yes deletes the whole CalvaRex folder under
        /// the user's Documents, recursively and without further confirmation.
        /// </summary>
        protected override void OnAfterUninstall(IDictionary savedState)
        {
            if (System.Windows.Forms.MessageBox.Show("Remove user task configurations as well?", "Delete user tasks", System.Windows.Forms.MessageBoxButtons.YesNo) == System.Windows.Forms.DialogResult.Yes) {
                if (System.IO.Directory.Exists(System.Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\CalvaRex\\"))
                {
                    System.IO.Directory.Delete(System.Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\CalvaRex\\", true);
                }
            }
            // Service cleanup runs regardless of the answer above. Any exception it throws is
            // swallowed, so a service that fails to stop or uninstall does not abort the
            // uninstall.
            try
            {
                if (utils.checkIfServiceInstalled())
                {
                    // The service is stopped only if it is running, and it is always stopped
                    // before it is uninstalled.
                    if (utils.isServiceRunning())
                    {
                        utils.stopService();
                    }
                    utils.uninstallService();
                }
            }
            catch (Exception)
            {
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
        }
    }
}
