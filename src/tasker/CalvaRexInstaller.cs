/*
 * Uninstall hook that the install framework finds through RunInstaller. After removal finishes it
 * asks whether to delete the user's saved task folder. It then stops and uninstalls the service
 * through UtilLibrary if the service is installed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Configuration.Install;
using System.IO;
using System.Management;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Windows;
using System.Windows.Forms;
using System.Xml.Serialization;
using MessageBox = System.Windows.Forms.MessageBox;

namespace tasker
{
    [RunInstaller(true)]
    public partial class CalvaRexInstaller : System.Configuration.Install.Installer
    {

        UtilLibrary utils = new UtilLibrary();

        public CalvaRexInstaller()
        {
            InitializeComponent();
        }

        public override void Commit(IDictionary savedState)
        {
            base.Commit(savedState);
        }

        protected override void OnAfterUninstall(IDictionary savedState)
        {

            // Saved tasks live under Documents\CalvaRex. They are deleted recursively, and only
            // when the user answers Yes.
            if (MessageBox.Show("Remove user task configurations as well?", "Delete user tasks", MessageBoxButtons.YesNo) == System.Windows.Forms.DialogResult.Yes)
            {
                string userPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\CalvaRex\\";

                if (Directory.Exists(userPath))
                {
                    Directory.Delete(userPath, true);
                }

            }

            // Errors from checking, stopping or uninstalling the service are swallowed so they
            // cannot surface from the uninstall step; the folder deletion above is outside this
            // guard.
            try
            {
                if (utils.checkIfServiceInstalled())
                {
                    if (utils.isServiceRunning())
                        utils.stopService();

                    utils.uninstallService();
                }

            }
            catch (Exception)
            {

            }
        }


    }
}
