/*
 * Drives scheduled task runs. A BackgroundWorker loop polls every task about every 500 ms, asks
 * runAllTriggers whether the task is due, and hands due tasks to runTaskAsync on the thread pool.
 * runAllTriggers gets each trigger's next time from runTrigger, which either calls the trigger
 * library or reads the startup, wake-up, lock and unlock flags; the SystemEvents handlers set
 * those flags under passLock and the loop clears them after each pass. runTaskAsync runs a task's
 * actions in parallel or as a chain through runMethod, which maps each action's Type text to a
 * MethodLibary call. It then sets the task status, logs it, recomputes the next run and saves all
 * tasks. In service mode the loop also reloads every configuration list when serviceComms.txt gets
 * a newer write time.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using CalvaRex;

namespace tasker
{
    /// <summary>
    /// The loop thread and every Task.Run thread read and write status, NextRun and LastRun on the
    /// same TaskConfig and Method objects held in the public lists.
    /// </summary>
    public class Scheduler
    {
        /// <summary>
        /// Runs the actions that runMethod dispatches to; one instance serves all tasks, including
        /// those running at the same time.
        /// </summary>
        MethodLibary methods = new MethodLibary();
        /// <summary>
        /// Computes next times for time, file, email, other-task and ODBC triggers in runTrigger.
        /// </summary>
        CalvaRex.TriggerLibrary triggers = new CalvaRex.TriggerLibrary();
        /// <summary>
        /// Logging, config reading and writing, theme setting and notifyService all go through this
        /// instance.
        /// </summary>
        UtilLibrary utils = new UtilLibrary();
        /// <summary>
        /// Runs runTasker. startScheduler may replace it while an older, cancelled worker is still
        /// busy.
        /// </summary>
        BackgroundWorker worker = new BackgroundWorker();
        // Held by runTasker for each pass; the event handlers set their flags under it, so a
        // flag is set only between passes.
        object passLock = new object();
        /// <summary>
        /// Checked at the top of each loop pass. Clearing it lets the loop finish its current pass
        /// and sleep, then end.
        /// </summary>
        public bool schedulerRunning;
        /// <summary>
        /// Reset when runTasker starts. runAllTriggers fires only trigger times no earlier than one
        /// second before it, and file, email and other-task triggers are measured from it.
        /// </summary>
        public DateTime schedulerStart = DateTime.Now;
        /// <summary>
        /// Read only by "At computer startup" triggers in runTrigger. It is cleared after each pass
        /// along with the event flags, so it counts for one pass at most.
        /// </summary>
        public bool startupRun;
        /// <summary>
        /// Set on resume from sleep. It fires "At computer wake up from sleep" triggers, and also
        /// "At computer startup" triggers whose third parameter is not "false".
        /// </summary>
        public bool wakeUpRun;
        /// <summary>
        /// Set by checkIfLockUnlock; read only by "At computer unlock" and "At computer lock"
        /// triggers respectively.
        /// </summary>
        public bool unlockRun;
        public bool lockRun;
        /// <summary>
        /// Supplies configsPath to the utils calls and the dark-theme choice after a restore.
        /// </summary>
        public AppSettings appSettings = new AppSettings();
        /// <summary>
        /// Replaced wholesale on a service reload or a config restore. runTasker iterates a copy,
        /// and runTaskAsync saves the whole list after each run.
        /// </summary>
        public List<TaskConfig> userTasks = new List<TaskConfig>();
        public List<EmailAccount> userEmailAccounts = new List<EmailAccount>();
        public List<ODBCConnection> userODBCAccounts = new List<ODBCConnection>();
        public List<FTPConnection> userFTPAccounts = new List<FTPConnection>();
        public List<DynamicVariable> userDynamicVariables = new List<DynamicVariable>();
        /// <summary>
        /// Last serviceComms.txt write time already loaded. It starts at construction, so a file
        /// written before that does not cause a reload.
        /// </summary>
        DateTime serviceLastConfigUpdateCheck = DateTime.Now;
        /// <summary>
        /// Used only after a "Restore task configs" action, and only when not null.
        /// </summary>
        public MainWindow UI;
        /// <summary>
        /// Marks service mode. Log lines get a "CalvaRexService: " prefix, start and stop are not
        /// logged, notifyService is not called, the loop watches serviceComms.txt, and runProgram
        /// receives the flag.
        /// </summary>
        public bool serviceRun;

        /// <summary>
        /// Handler for SystemEvents.PowerModeChanged; other modes, such as suspend, are ignored.
        /// </summary>
        public void checkIfWakeUpRun(object s, PowerModeChangedEventArgs e)
        {
            // Resume
            if (e.Mode == PowerModes.Resume)
            {
                // Without the lock, a flag set mid-pass would be cleared at the end of that pass
                // before the tasks already passed over had seen it.
                lock (passLock)
                {
                    wakeUpRun = true;
                }
            }
        }
        /// <summary>
        /// Handler for SystemEvents.SessionSwitch. Only the lock and unlock reasons set a flag;
        /// other switches are ignored.
        /// </summary>
        public void checkIfLockUnlock(object sender, SessionSwitchEventArgs e)
        {
            if (e.Reason == SessionSwitchReason.SessionLock)
            {
                lock (passLock)
                {
                    lockRun = true;
                }
            }
            else if (e.Reason == SessionSwitchReason.SessionUnlock)
            {
                lock (passLock)
                {
                    unlockRun = true;
                }
            }
        }

        /// <summary>
        /// Hands the user's dynamic variables, and the ODBC connections their database sources use, to the
        /// parameter parsing (utils.parseFormula) of every action run.
        /// </summary>
        public void loadUserData()
        {
            // These are static fields of UtilLibrary, so the values are shared by all its users.
            // Only list references are handed over, so replacing the scheduler's lists needs
            // another call, as after a reload or restore.
            UtilLibrary.userDynamicVariables = userDynamicVariables;
            UtilLibrary.userODBCAccounts = userODBCAccounts;
        }

        /// <summary>
        /// Evaluates every task's triggers in display mode to fill the NextRun text, without firing
        /// anything or storing trigger times.
        /// </summary>
        public void setTaskNextRunTimes()
        {
            for (int i = 0; i < userTasks.Count; i++)
            {
                runAllTriggers(userTasks[i], false, true);
            }
        }

        /// <summary>
        /// Subscribes the system event handlers and starts the polling loop on a worker thread,
        /// then returns at once.
        /// </summary>
        public void startScheduler()
        {
            SystemEvents.PowerModeChanged += checkIfWakeUpRun;
            SystemEvents.SessionSwitch += checkIfLockUnlock;
            // A worker still finishing the loop that stopScheduler cancelled is left to end, and
            // a new one runs the loop.
            if (worker.IsBusy)
            {
                // IsBusy stays true until the old DoWork returns, and RunWorkerAsync on a busy
                // worker throws InvalidOperationException, hence the new worker.
                worker = new BackgroundWorker();
            }
            worker.WorkerReportsProgress = false;
            worker.WorkerSupportsCancellation = true;
            // Removing the handler first keeps runTasker attached once when the same worker is
            // started again.
            worker.DoWork -= runTasker;
            worker.DoWork += runTasker;
            worker.RunWorkerAsync();
            schedulerRunning = true;
            if (!serviceRun)
            {
                utils.writeToLogFile(appSettings, DateTime.Now.ToString() + ": Scheduler started");
            }
        }
        /// <summary>
        /// The loop ends at its next check. Tasks already handed to Task.Run keep running to their
        /// end.
        /// </summary>
        public void stopScheduler()
        {
            schedulerRunning = false;
            if (!serviceRun)
            {
                utils.writeToLogFile(appSettings, DateTime.Now.ToString() + ": Scheduler stopped");
            }
            if (worker.WorkerSupportsCancellation && worker.IsBusy)
            {
                // CancelAsync only sets CancellationPending, which the loop reads between passes.
                worker.CancelAsync();
            }
            SystemEvents.PowerModeChanged -= checkIfWakeUpRun;
        }

        /// <summary>
        /// Polling loop on the worker thread, repeating about every 500 ms until schedulerRunning
        /// is cleared or its worker is cancelled.
        /// </summary>
        public async void runTasker(object sender, DoWorkEventArgs e)
        {
            // Resetting the start here means trigger times stored more than a second before this
            // start no longer fire.
            schedulerStart = DateTime.Now;
            // On the first pass every trigger is computed afresh instead of read from its stored
            // NextRun.
            bool firstRun = true;
            while (schedulerRunning && !((BackgroundWorker)sender).CancellationPending)
            {
                // The lock is held for the whole pass, including every runAllTriggers call, and
                // released before the sleep.
                Monitor.Enter(passLock);
                // Iterating a copy lets userTasks be replaced or changed during the pass without
                // breaking the enumeration.
                foreach (var currentTask in userTasks.ToList())
                {
                    // Tasks switched off by an error or by the user are not evaluated at all, so
                    // their trigger times are not updated.
                    if (currentTask.Status == "Error" && currentTask.DeactivateOnError == "True")
                    {
                        continue;
                    }
                    if (currentTask.Status == "Inactive")
                    {
                        continue;
                    }
                    // A true result means the task is due now. With firstRun false, triggers that
                    // have a stored NextRun are only compared with the clock.
                    if (runAllTriggers(currentTask, firstRun, false))
                    {
                        // Recomputing every trigger moves its stored NextRun to the next
                        // occurrence, or clears it, so the task does not fire again on the next
                        // pass.
                        runAllTriggers(currentTask, true, false);
                        // Shown as NextRun while the task runs. It also stops the expiry check in
                        // runAllTriggers from overwriting it; runTaskAsync replaces it when done.
                        currentTask.NextRun = "In execution";
                        // The run is not awaited, so the pass moves on and several tasks, or a
                        // task and later passes, run at the same time.
                        var r = Task.Run(() => runTaskAsync(currentTask));
                    }
                }
                // Event flags are cleared after one full pass, so every task saw them exactly
                // once. The event handlers set a flag under passLock, so only between passes.
                startupRun = false;
                wakeUpRun = false;
                lockRun = false;
                unlockRun = false;
                firstRun = false;
                Monitor.Exit(passLock);
                // A trigger time is therefore noticed up to about 500 ms, plus the time the pass
                // itself takes, after it comes due.
                Thread.Sleep(500);
                if (serviceRun && !firstRun)
                {
                    // A newer write time on this file is how the service learns that the configs
                    // changed.
                    if (File.Exists(appSettings.configsPath + "serviceComms.txt"))
                    {
                        var lastWriteTime = File.GetLastWriteTime(appSettings.configsPath + "serviceComms.txt");
                        if (lastWriteTime > serviceLastConfigUpdateCheck)
                        {
                            serviceLastConfigUpdateCheck = lastWriteTime;
                            // The five lists are replaced by fresh objects read from configsPath.
                            // A task already running keeps working on its old TaskConfig object.
                            userTasks = utils.readConfigs(appSettings, false);
                            userEmailAccounts = utils.readEmailConfigs(appSettings);
                            userODBCAccounts = utils.readODBCConfigs(appSettings);
                            userFTPAccounts = utils.readFTPConfigs(appSettings);
                            userDynamicVariables = utils.readDynamicVariableConfigs(appSettings);
                            // Hands the new dynamic variables and ODBC list to UtilLibrary's
                            // static fields.
                            loadUserData();
                            utils.writeToLogFile(appSettings, DateTime.Now.ToString() + ": CalvaRexService: New task configuration detected, " + userTasks.Count.ToString() + " tasks found");
                            // Makes the next pass compute every trigger of the new tasks afresh.
                            firstRun = true;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Runs synchronously on the calling thread despite the async signature, since it awaits
        /// nothing, and always returns 1. The outcome lives in the task's and methods' Status
        /// fields.
        /// </summary>
        public async Task<int> runTaskAsync(TaskConfig currentTask, bool notifyService = false)
        {
            // ExecutionType "True" ("Execute actions in parallel") with more than one method runs
            // all methods in parallel. Otherwise they run in order, and each runs only if the one
            // before it that is not disabled ended "Done", so one failure skips the rest of the
            // chain. Disabled ("Inactive") methods are skipped in both and keep their status.
            if (currentTask.ExecutionType == "True" && currentTask.Methods.Count > 1)
            {
                // Parallel.ForEach returns only after every method has finished. Each method goes
                // through runMethodAsync, which catches its exceptions and saves all tasks after
                // it.
                Parallel.ForEach(currentTask.Methods.Where(m => m.Status != "Inactive"), i =>
                {
                    runMethodAsync(i).Wait();
                });
            }
            else
            {
                // Holds the index of the last method that is not disabled, or -1 before the first
                // one.
                int previous = -1;
                for (int i = 0; i < currentTask.Methods.Count; i++)
                {
                    if (currentTask.Methods[i].Status == "Inactive")
                    {
                        continue;
                    }
                    bool toRun = false;
                    // Set before the decision, so a method skipped after a failure shows "Pending"
                    // rather than a result from an earlier run.
                    currentTask.Methods[i].Status = "Pending";
                    if (previous == -1)
                    {
                        toRun = true;
                    }
                    else
                    {
                        if (currentTask.Methods[previous].Status == "Done")
                        {
                            toRun = true;
                        }
                    }
                    if (toRun)
                    {
                        // An exception that leaves an action (a formula that cannot be computed
                        // throws before the action's own try) ends the action in "Error".
                        try
                        {
                            runMethod(currentTask.Methods[i]);
                        }
                        catch (Exception exp)
                        {
                            currentTask.Methods[i].Status = "Error";
                            currentTask.Methods[i].StatusMessage = exp.Message;
                        }
                    }
                    // Set even when the method did not run, so a "Pending" method also stops the
                    // one after it. Example: with methods A, B, C and B disabled, A ends "Error",
                    // previous stays at A when C is reached, and C stays "Pending".
                    previous = i;
                }
            }
            bool taskError = false;
            string errorMessage = "";
            // The first method in list order with "Error" decides the task's message; "Pending"
            // methods do not count as errors.
            for (int i = 0; i < currentTask.Methods.Count; i++)
            {
                if (currentTask.Methods[i].Status == "Error")
                {
                    taskError = true;
                    errorMessage = currentTask.Methods[i].StatusMessage;
                    break;
                }
            }
            if (taskError)
            {
                currentTask.Status = "Error";
                currentTask.StatusMessage = errorMessage;
            }
            else
            {
                // A task set to "Inactive" while it ran keeps that status.
                if (currentTask.Status != "Inactive")
                {
                    currentTask.Status = "Active";
                    currentTask.StatusMessage = "-";
                }
            }

            // LastRun is stored as local time text in the current culture's format.
            currentTask.LastRun = DateTime.Now.ToString();
            if (!serviceRun)
            {
                // The log shows a successful run as "Success" by replacing "Active" in the status.
                utils.writeToLogFile(appSettings, DateTime.Now.ToString() + ": Task '" + currentTask.Name + "' (" + currentTask.ID.ToString() + ") executed with result '" + currentTask.Status.Replace("Active", "Success") + "' and message '" + currentTask.StatusMessage + "'");
                try
                {
                    // Only a run with notifyService true signals the service. Any exception from
                    // that call is swallowed, so the run still goes on to save.
                    if (notifyService)
                    {
                        utils.notifyService(appSettings);
                    }
                }
                catch (Exception) { }
            }
            else
            {
                utils.writeToLogFile(appSettings, DateTime.Now.ToString() + ": CalvaRexService: " + "Task '" + currentTask.Name + "' (" + currentTask.ID.ToString() + ") executed with result '" + currentTask.Status.Replace("Active", "Success") + "' and message '" + currentTask.StatusMessage + "'");
            }
            // After a success, or after an error when the task stays active on error, the triggers
            // are recomputed in display mode to show the next run. Otherwise NextRun is "-" and
            // runTasker skips the task from then on.
            if (!taskError || currentTask.DeactivateOnError == "False")
            {
                runAllTriggers(currentTask, false, true);
            }
            else
            {
                currentTask.NextRun = "-";
            }

            // Saves every task in userTasks, not only this one, with the statuses just set.
            utils.writeConfigs(userTasks, appSettings, serviceRun);
            return 1;
        }

        /// <summary>
        /// Dispatches on the method's Type text and copies the result's status onto the method. An
        /// exception from a handler is not caught here but by runTaskAsync or runMethodAsync.
        /// </summary>
        public MethodResult runMethod(Method inputMethod)
        {
            // A Type matching no branch leaves this default result.
            MethodResult res = new MethodResult();
            if (inputMethod.Type == "Run Excel macro")
            {
                res = methods.runExcelMacro(inputMethod);
            }
            else if (inputMethod.Type == "Run Access macro")
            {
                res = methods.runAccessMacro(inputMethod);
            }
            else if (inputMethod.Type == "Run Outlook macro")
            {
                res = methods.runOutlookMacro(inputMethod);
            }
            else if (inputMethod.Type == "Run Word macro")
            {
                res = methods.runWordMacro(inputMethod);
            }
            else if (inputMethod.Type == "Save emails to drive")
            {
                res = methods.saveEmailAttchments(inputMethod, userEmailAccounts);
            }
            else if (inputMethod.Type == "Save email attachments to drive")
            {
                // Both email types go to the same handler, which receives the whole method, Type
                // included.
                res = methods.saveEmailAttchments(inputMethod, userEmailAccounts);
            }
            else if (inputMethod.Type.Contains("Send email"))
            {
                // This check uses Contains, so every Type containing "Send email" goes to
                // sendEmail, which also gets the task list and ODBC connections.
                res = methods.sendEmail(inputMethod, userEmailAccounts, userTasks, userODBCAccounts);
            }
            else if (inputMethod.Type == "Copy / move / delete file")
            {
                res = methods.fileTransfer(inputMethod);
            }
            else if (inputMethod.Type == "Copy / move / delete folder")
            {
                res = methods.folderTransfer(inputMethod);
            }
            else if (inputMethod.Type == "Create folder")
            {
                res = methods.folderCreate(inputMethod);
            }
            else if (inputMethod.Type == "Open folder")
            {
                res = methods.openFolder(inputMethod);
            }
            else if (inputMethod.Type == "Rename file")
            {
                res = methods.renameFile(inputMethod);
            }
            else if (inputMethod.Type == "Rename folder")
            {
                res = methods.renameFolder(inputMethod);
            }
            else if (inputMethod.Type == "Zip file / folder")
            {
                res = methods.zipUnzipFile(inputMethod);
            }
            else if (inputMethod.Type == "Unzip file")
            {
                res = methods.zipUnzipFile(inputMethod);
            }
            else if (inputMethod.Type == "Run a program")
            {
                // The only handler that is told whether the scheduler runs as a service.
                res = methods.runProgram(inputMethod, serviceRun);
            }
            else if (inputMethod.Type == "Stop a program")
            {
                res = methods.stopProgram(inputMethod);
            }
            else if (inputMethod.Type == "Copy-paste Excel data")
            {
                res = methods.excelToExcelTransfer(inputMethod);
            }
            else if (inputMethod.Type == "Clear Excel data")
            {
                res = methods.clearExcel(inputMethod);
            }
            else if (inputMethod.Type == "Set Excel range value / formula")
            {
                res = methods.setExcelRange(inputMethod);
            }
            else if (inputMethod.Type == "Refresh Excel workbook")
            {
                res = methods.refreshExcel(inputMethod);
            }
            else if (inputMethod.Type == "Recalculate Excel workbook")
            {
                res = methods.recalculateExcel(inputMethod);
            }
            else if (inputMethod.Type == "Open Excel workbook")
            {
                res = methods.openExcel(inputMethod);
            }
            else if (inputMethod.Type == "Print Excel data to PDF")
            {
                res = methods.excelToPdfTransfer(inputMethod);
            }
            else if (inputMethod.Type == "Transfer Excel data to text file")
            {
                res = methods.excelToTextTransfer(inputMethod);
            }
            else if (inputMethod.Type == "Transfer Excel data to Access")
            {
                res = methods.excelToAccessTransfer(inputMethod);
            }
            else if (inputMethod.Type == "Transfer text file data to Excel")
            {
                res = methods.textToExcelTransfer(inputMethod);
            }
            else if (inputMethod.Type == "Run Access query / SQL")
            {
                res = methods.runAccessQuery(inputMethod);
            }
            else if (inputMethod.Type == "Transfer Access data to Excel file")
            {
                res = methods.runAccessQuery(inputMethod);
            }
            else if (inputMethod.Type == "Transfer Access data to text file")
            {
                res = methods.runAccessQuery(inputMethod);
            }
            else if (inputMethod.Type == "Run ODBC database SQL / stored procedure")
            {
                res = methods.runODBCQuery(inputMethod, userODBCAccounts);
            }
            else if (inputMethod.Type == "Transfer ODBC database data to Excel file")
            {
                res = methods.runODBCQuery(inputMethod, userODBCAccounts);
            }
            else if (inputMethod.Type == "Transfer ODBC database data to text file")
            {
                res = methods.runODBCQuery(inputMethod, userODBCAccounts);
            }
            else if (inputMethod.Type == "Log off from computer")
            {
                res = methods.changeComputerState(inputMethod);
            }
            else if (inputMethod.Type == "Restart computer")
            {
                res = methods.changeComputerState(inputMethod);
            }
            else if (inputMethod.Type == "Shut down computer")
            {
                res = methods.changeComputerState(inputMethod);
            }
            else if (inputMethod.Type == "Lock computer")
            {
                res = methods.changeComputerState(inputMethod);
            }
            else if (inputMethod.Type == "No action")
            {
                // No handler is called; "Active" becomes "Done" below.
                res.Status = "Active";
            }
            else if (inputMethod.Type == "Run a VB script")
            {
                res = methods.runVBScript(inputMethod);
            }
            else if (inputMethod.Type == "Run a Python script")
            {
                res = methods.runPythonOrRScript(inputMethod);
            }
            else if (inputMethod.Type == "Run an R script")
            {
                res = methods.runPythonOrRScript(inputMethod);
            }
            else if (inputMethod.Type == "Merge PDF files")
            {
                res = methods.pdfMerge(inputMethod);
            }
            else if (inputMethod.Type == "Split PDF file")
            {
                res = methods.pdfSplit(inputMethod);
            }
            else if (inputMethod.Type == "Delete pages from PDF")
            {
                res = methods.pdfDelete(inputMethod);
            }
            else if (inputMethod.Type == "Convert images to PDF")
            {
                res = methods.pdfConvertImage(inputMethod);
            }
            else if (inputMethod.Type == "Open website")
            {
                res = methods.openWebsite(inputMethod);
            }
            else if (inputMethod.Type == "Download file from website")
            {
                res = methods.httpDownload(inputMethod);
            }
            else if (inputMethod.Type == "Download file with FTP")
            {
                res = methods.ftpDownload(inputMethod, userFTPAccounts);
            }
            else if (inputMethod.Type == "Upload file with FTP")
            {
                res = methods.ftpUpload(inputMethod, userFTPAccounts);
            }
            else if (inputMethod.Type == "Delete file with FTP")
            {
                res = methods.ftpDelete(inputMethod, userFTPAccounts);
            }
            else if (inputMethod.Type == "Transfer file from FTP to FTP")
            {
                res = methods.ftpTransfer(inputMethod, userFTPAccounts);
            }
            else if (inputMethod.Type == "Download folder with FTP")
            {
                res = methods.ftpFolderDownload(inputMethod, userFTPAccounts);
            }
            else if (inputMethod.Type == "Upload folder with FTP")
            {
                res = methods.ftpFolderUpload(inputMethod, userFTPAccounts);
            }
            else if (inputMethod.Type == "Convert Word to PDF")
            {
                res = methods.wordToPDFTransfer(inputMethod);
            }
            else if (inputMethod.Type == "Transfer Excel range to Word")
            {
                res = methods.excelToWordTransfer(inputMethod);
            }
            else if (inputMethod.Type == "Transfer Excel chart to Word")
            {
                res = methods.excelToWordTransfer(inputMethod);
            }
            else if (inputMethod.Type == "Open Word document")
            {
                res = methods.openWord(inputMethod);
            }
            else if (inputMethod.Type == "Refresh Word links")
            {
                res = methods.refreshWord(inputMethod);
            }
            else if (inputMethod.Type == "Replace Word text")
            {
                res = methods.wordReplace(inputMethod);
            }
            else if (inputMethod.Type == "Convert Excel range to screenshot")
            {
                res = methods.excelToImage(inputMethod);
            }
            else if (inputMethod.Type == "Display a message")
            {
                res = methods.displayMessage(inputMethod);
            }
            else if (inputMethod.Type == "Backup task configs")
            {
                // Backing up configs reuses the folder copy handler with the method's own
                // parameters.
                res = methods.folderTransfer(inputMethod);
            }
            else if (inputMethod.Type == "Run a Powershell script")
            {
                res = methods.runPowershellScript(inputMethod);
            }
            else if (inputMethod.Type == "Run a Javascript")
            {
                res = methods.runJavascript(inputMethod);
            }
            else if (inputMethod.Type == "Print a document")
            {
                res = methods.printDocument(inputMethod);
            }
            else if (inputMethod.Type == "Download file with SFTP")
            {
                res = methods.downloadSFTP(inputMethod, userFTPAccounts);
            }
            else if (inputMethod.Type == "Delete file with SFTP")
            {
                res = methods.deleteSFTP(inputMethod, userFTPAccounts);
            }
            else if (inputMethod.Type == "Upload file with SFTP")
            {
                res = methods.uploadSFTP(inputMethod, userFTPAccounts);
            }
            else if (inputMethod.Type == "Transfer file from SFTP to SFTP")
            {
                res = methods.transferSFTP(inputMethod, userFTPAccounts);
            }
            else if (inputMethod.Type == "Copy / move file with SFTP")
            {
                res = methods.copyMoveSFTP(inputMethod, userFTPAccounts);
            }
            else if (inputMethod.Type == "Generate a PGP key")
            {
                res = methods.generatePGPKey(inputMethod);
            }
            else if (inputMethod.Type == "Encrypt a file with PGP")
            {
                res = methods.encryptFilePGP(inputMethod);
            }
            else if (inputMethod.Type == "Decrypt a file with PGP")
            {
                res = methods.decryptFilePGP(inputMethod);
            }
            else if (inputMethod.Type == "Playback / record mouse and keyboard")
            {
                res = methods.mouseKeyboardPlayback(inputMethod);
            }
            else if (inputMethod.Type == "Move the mouse")
            {
                res = methods.moveMouse(inputMethod);
            }
            else if (inputMethod.Type == "Restore task configs")
            {
                res = methods.restoreConfigs(inputMethod);
                // After a restore, the UI's static copies are reloaded from disk and this scheduler
                // takes them too. The task, email and ODBC lists are read with this scheduler's
                // appSettings, not the freshly read MainWindow.appSettings.
                if (res.Status == "Active" && UI != null)
                {
                    // Reads app settings from the config folder under the program's base
                    // directory.
                    MainWindow.appSettings = utils.readAppSettings(AppDomain.CurrentDomain.BaseDirectory + "\\config\\");
                    MainWindow.userTasks = utils.readConfigs(appSettings, false);
                    MainWindow.userEmailAccounts = utils.readEmailConfigs(appSettings);
                    MainWindow.userODBCAccounts = utils.readODBCConfigs(appSettings);
                    userTasks = MainWindow.userTasks;
                    userEmailAccounts = MainWindow.userEmailAccounts;
                    userODBCAccounts = MainWindow.userODBCAccounts;
                    loadUserData();
                    // The theme comes from this scheduler's appSettings, not from the settings
                    // just read.
                    utils.setTheme(appSettings.darkTheme);
                    UI.refreshUI(0);
                }
            }
            // Maps "Active" to "Done", which the sequential chain in runTaskAsync waits for. Other
            // statuses, such as "Error", pass through unchanged.
            inputMethod.Status = res.Status.Replace("Active", "Done");
            inputMethod.StatusMessage = res.ErrorMessage;
            return res;
        }


        /// <summary>
        /// Wraps runMethod for the parallel path. It turns an exception into an "Error" result with
        /// ErrorCode "1" and saves all tasks after each method; it awaits nothing and always
        /// returns 1.
        /// </summary>
        public async Task<int> runMethodAsync(Method inputMethod)
        {
            MethodResult res = new MethodResult();
            try
            {
                res = runMethod(inputMethod);
            }
            catch (Exception exp)
            {
                res.Status = "Error";
                res.ErrorCode = "1";
                res.ErrorMessage = exp.Message;
            }
            // Repeated here so that an exception's result is also written onto the method.
            inputMethod.Status = res.Status.Replace("Active", "Done");
            inputMethod.StatusMessage = res.ErrorMessage;

            // Update task status after each method to enable live progress view
            utils.writeConfigs(userTasks, appSettings, serviceRun);
            return 1;
        }

        /// <summary>
        /// Returns the trigger's next fire time or a sentinel year. 9999 means not now, and
        /// runAllTriggers then stores null and recomputes it each pass. 9998 is read as a trigger
        /// error. 9997 marks "No trigger", which never comes due.
        /// </summary>
        public DateTime runTrigger(Trigger inputTrigger, DateTime currentTime)
        {
            // An unknown Type returns this year-1 value. It is before schedulerStart, so it never
            // fires.
            DateTime triggerTime = new DateTime();

            if (inputTrigger.Type == "On time")
            {
                // Only time triggers get the current time; file, email and other-task triggers get
                // schedulerStart.
                triggerTime = triggers.triggerTime(inputTrigger, currentTime);
            }
            else if (inputTrigger.Type.Contains("File"))
            {
                // Matching uses Contains, so the checks are tried in order, and any Type
                // containing "File" goes here before the later checks.
                triggerTime = triggers.triggerFile(inputTrigger, schedulerStart);
            }
            else if (inputTrigger.Type == "Email received")
            {
                triggerTime = triggers.triggerEmail(inputTrigger, schedulerStart, userEmailAccounts);
            }
            else if (inputTrigger.Type.Contains("Another"))
            {
                triggerTime = triggers.triggerTask(inputTrigger, schedulerStart, userTasks);
            }
            else if (inputTrigger.Type.Contains("ODBC"))
            {
                triggerTime = triggers.triggerODBCQuery(inputTrigger, userODBCAccounts);
            }
            else if (inputTrigger.Type == "No trigger")
            {
                triggerTime = new DateTime(9997, 12, 31);
            }
            else if (inputTrigger.Type == "At computer startup")
            {
                triggerTime = new DateTime(9999, 12, 31);
                // Fires on startup or wake-up, except on a wake-up when the third parameter is
                // "false" in any case. An empty first parameter fires after one second; otherwise
                // it is a delay in minutes, e.g. "5" gives now plus 5 minutes.
                if (startupRun || wakeUpRun)
                {
                    try
                    {
                        // A missing parameter or a non-numeric delay throws, is caught below and
                        // leaves 9999, so the trigger does not fire.
                        if (!((wakeUpRun) && (inputTrigger.Parameters[2].ToLower() == "false")))
                        {
                            if (inputTrigger.Parameters[0] != null)
                            {
                                if (inputTrigger.Parameters[0] == "")
                                {
                                    triggerTime = DateTime.Now.AddSeconds(1);
                                }
                                else
                                {
                                    // The time is stored as the trigger's NextRun. After the flag
                                    // is cleared, later passes read it back and fire once it is
                                    // reached; the recompute after firing returns 9999 and clears
                                    // it.
                                    triggerTime = DateTime.Now.AddMinutes(int.Parse(inputTrigger.Parameters[0]));
                                }
                            }
                        }
                    }
                    catch (Exception) { }
                }
            }
            else if(inputTrigger.Type == "At computer unlock")
            {
                triggerTime = new DateTime(9999, 12, 31);
                if (unlockRun)
                {
                    // One second ahead is not yet due in this pass. The time is stored and fires
                    // on a later pass, after unlockRun has already been cleared.
                    triggerTime = DateTime.Now.AddSeconds(1);
                }
            }
            else if(inputTrigger.Type == "At computer lock")
            {
                triggerTime = new DateTime(9999, 12, 31);
                if (lockRun)
                {
                    triggerTime = DateTime.Now.AddSeconds(1);
                }
            }
            else if (inputTrigger.Type == "At computer wake up from sleep")
            {
                triggerTime = new DateTime(9999, 12, 31);
                if (wakeUpRun)
                {
                    triggerTime = DateTime.Now.AddSeconds(1);
                }
            }

            return triggerTime;
        }

        /// <summary>
        /// initialRun recomputes every trigger and stores its time. displayRun recomputes every
        /// trigger but only sets the task's NextRun text. With both false, triggers that have a
        /// stored NextRun are only parsed. Returns true when the task is due.
        /// </summary>
        public bool runAllTriggers(TaskConfig currentTask, bool initialRun, bool displayRun)
        {
            bool runTask = false;
            bool expired = false;
            // Tracks the earliest trigger time in display mode; stays 9999 when there is none.
            DateTime nextTaskRun = new DateTime(9999, 12, 31);
            bool eventTrigger = false;
            bool timeTrigger = false;
            bool triggerError = false;
            bool triggerMissed = false;
            // An empty ExpiryDateTime means no expiry; a non-empty one must parse with
            // DateTime.Parse.
            if (currentTask.ExpiryDateTime != "")
            {
                DateTime expiryDateTime = DateTime.Parse(currentTask.ExpiryDateTime);
                // A running task keeps its "In execution" text even past expiry.
                if (DateTime.Now > expiryDateTime & currentTask.NextRun != "In execution")
                {
                    currentTask.NextRun = "Scheduling expired on " + expiryDateTime.ToString();
                    expired = true;
                }
            }
            // ActivationDateTime must always hold a parsable date. Before that date the task is
            // treated as expired too.
            if (DateTime.Parse(currentTask.ActivationDateTime) > DateTime.Now)
            {
                currentTask.NextRun = "Scheduling starts on " + DateTime.Parse(currentTask.ActivationDateTime).ToString();
                expired = true;
            }

            if (!expired)
            {
                for (int i = 0; i < currentTask.Triggers.Count; i++)
                {
                    DateTime triggerNextRun = new DateTime();
                    // Stored times are reused only when neither mode flag is set.
                    if (currentTask.Triggers[i].NextRun == null || initialRun || displayRun)
                    {
                        triggerNextRun = runTrigger(currentTask.Triggers[i], DateTime.Now);
                        if (displayRun)
                        {
                            if (triggerNextRun < nextTaskRun)
                            {
                                nextTaskRun = triggerNextRun;
                            }

                            if (currentTask.Triggers[i].Type == "On time")
                            {
                                timeTrigger = true;
                            }
                            else if (!(currentTask.Triggers[i].Type == "No trigger"))
                            {
                                eventTrigger = true;
                            }
                        }
                        else
                        {
                            // The delay is added only to event triggers that produced a time; e.g.
                            // a delay of 30 turns a file trigger time of 10:00:00 into 10:00:30.
                            // Time triggers, "No trigger" and 9999 results are left as they are.
                            if (currentTask.DelayActionsAfterTriggerFire != 0 & currentTask.Triggers[i].Type != "On time" & currentTask.Triggers[i].Type != "No trigger" && triggerNextRun.Year != 9999)
                            {
                                triggerNextRun = triggerNextRun.AddSeconds(currentTask.DelayActionsAfterTriggerFire);
                            }
                            // A trigger's own status text becomes the task's message.
                            if (currentTask.Triggers[i].Status != null)
                            {
                                currentTask.StatusMessage = currentTask.Triggers[i].Status;
                            }
                            currentTask.Triggers[i].NextRun = triggerNextRun.ToString();
                            if (triggerNextRun.Year == 9999)
                            {
                                // Null makes the next pass recompute this trigger instead of
                                // parsing a stored time.
                                currentTask.Triggers[i].NextRun = null;
                            }
                            else if (triggerNextRun.Year == 9998)
                            {
                                // Marks the task as failed; runTasker then skips it only if
                                // DeactivateOnError is "True".
                                currentTask.NextRun = "Trigger error";
                                currentTask.Status = "Error";
                                currentTask.StatusMessage = "Trigger error: " + currentTask.Triggers[i].Status;
                                triggerError = true;
                            }
                        }
                    }
                    else
                    {
                        triggerNextRun = DateTime.Parse(currentTask.Triggers[i].NextRun);
                    }
                    // Due means the time has been reached and is no more than one second before
                    // schedulerStart. For example, with a start at 08:00:00, a stored 07:59:59.5
                    // fires but 07:59:58 does not.
                    if (DateTime.Now >= triggerNextRun && triggerNextRun > schedulerStart.AddSeconds(-1))
                    {
                        runTask = true;
                    }
                    else
                    {
                        // Any trigger that is not due counts here. With no triggers at all, the
                        // task never runs.
                        triggerMissed = true;
                    }
                }
                // With TriggerConditions "True" the task runs only when every trigger fired.
                if (triggerMissed && currentTask.TriggerConditions == "True")
                {
                    runTask = false;
                }
            }
            if (displayRun)
            {
                if (!expired)
                {
                    // Tasks that runTasker skips show "-".
                    if (currentTask.Status == "Inactive" || (currentTask.Status == "Error" && currentTask.DeactivateOnError == "True"))
                    {
                        currentTask.NextRun = "-";
                    }
                    else if (timeTrigger && !eventTrigger && !triggerError)
                    {
                        // Covers the 9997, 9998 and 9999 sentinel years, so a task whose time
                        // triggers will not fire shows "-".
                        if (nextTaskRun.Year > 9990)
                        {
                            currentTask.NextRun = "-";
                        }
                        else
                        {
                            currentTask.NextRun = nextTaskRun.ToString();
                        }
                    }
                    else if (eventTrigger && !timeTrigger && !triggerError)
                    {
                        // Event triggers cannot be predicted, so only their kind is shown.
                        currentTask.NextRun = "On event trigger";
                    }
                    else if (eventTrigger && timeTrigger && !triggerError)
                    {
                        currentTask.NextRun = "On event and time trigger";
                    }
                    else if (!timeTrigger && !eventTrigger && !triggerError)
                    {
                        // Reached with only "No trigger" entries or with no triggers at all.
                        currentTask.NextRun = "-";
                    }
                }
            }
            return runTask;
        }
    }
}
