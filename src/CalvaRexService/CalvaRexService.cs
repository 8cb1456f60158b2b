using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.ServiceProcess;
using Microsoft.Win32;
using tasker;

namespace CalvaRexService
{
    /// <summary>
    /// The CalvaRex service: the Scheduler running without the window. Its start arguments are the configs folder
    /// and the window's startupRun (UtilLibrary.startService passes them); the Scheduler reloads the configs when
    /// serviceComms.txt changes. Session and power events reach a service here, not through SystemEvents.
    /// </summary>
    public class CalvaRexService : ServiceBase
    {
        private readonly UtilLibrary utils = new UtilLibrary();
        private Scheduler scheduler;

        public CalvaRexService()
        {
            ServiceName = "CalvaRexService";
            CanHandleSessionChangeEvent = true;
            CanHandlePowerEvent = true;
        }

        static void Main()
        {
            Run(new CalvaRexService());
        }

        protected override void OnStart(string[] args)
        {
            // The folder holding the configs folder, as the window's current folder, for the configs backup and restore.
            Directory.SetCurrentDirectory(Path.Combine(args[0], ".."));
            scheduler = new Scheduler { serviceRun = true, startupRun = bool.Parse(args[1]) };
            scheduler.appSettings = utils.readAppSettings(args[0]);
            scheduler.userTasks = utils.readConfigs(scheduler.appSettings, false);
            scheduler.userEmailAccounts = utils.readEmailConfigs(scheduler.appSettings);
            scheduler.userODBCAccounts = utils.readODBCConfigs(scheduler.appSettings);
            scheduler.userFTPAccounts = utils.readFTPConfigs(scheduler.appSettings);
            scheduler.userDynamicVariables = utils.readDynamicVariableConfigs(scheduler.appSettings);
            scheduler.loadUserData();
            scheduler.startScheduler();
        }

        protected override void OnStop()
        {
            scheduler.stopScheduler();
        }

        protected override void OnSessionChange(SessionChangeDescription changeDescription)
        {
            if (changeDescription.Reason == SessionChangeReason.SessionLock || changeDescription.Reason == SessionChangeReason.SessionUnlock)
            {
                scheduler.checkIfLockUnlock(this, new SessionSwitchEventArgs((SessionSwitchReason)changeDescription.Reason));
            }
        }

        protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
        {
            if (powerStatus == PowerBroadcastStatus.ResumeSuspend)
            {
                scheduler.checkIfWakeUpRun(this, new PowerModeChangedEventArgs(PowerModes.Resume));
            }
            return true;
        }
    }

    /// <summary>
    /// Run by the .NET installer (InstallUtil) that UtilLibrary.installService starts.
    /// </summary>
    [RunInstaller(true)]
    public class CalvaRexServiceInstaller : Installer
    {
        public CalvaRexServiceInstaller()
        {
            Installers.Add(new ServiceProcessInstaller { Account = ServiceAccount.LocalSystem });
            Installers.Add(new ServiceInstaller { ServiceName = "CalvaRexService", DisplayName = "CalvaRex Service", StartType = ServiceStartMode.Manual });
        }
    }
}
