using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;
using tasker;

namespace CalvaRexService
{
    /// <summary>
    /// The CalvaRex service: the Scheduler running without the window. Its start argument is the configs folder
    /// (UtilLibrary.startService passes it); the Scheduler reloads the configs when serviceComms.txt changes.
    /// </summary>
    public class CalvaRexService : ServiceBase
    {
        private readonly UtilLibrary utils = new UtilLibrary();
        private Scheduler scheduler;

        public CalvaRexService()
        {
            ServiceName = "CalvaRexService";
        }

        static void Main()
        {
            Run(new CalvaRexService());
        }

        protected override void OnStart(string[] args)
        {
            scheduler = new Scheduler { serviceRun = true };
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
