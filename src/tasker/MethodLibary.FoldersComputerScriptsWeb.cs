using System;
using System.Linq;
using System.IO;
using System.Net;
using System.Diagnostics;
using System.Threading;
using System.Text.RegularExpressions;

namespace tasker
{
    public partial class MethodLibary
    {
        #region Files and folders

        /// <summary>
        /// Copies or moves the content of one folder into another, file by file, for the folder
        /// actions that have exclusions or a subfolder option other than "Include".
        /// </summary>
        /// <param name="source">Folder whose content is copied or moved</param>
        /// <param name="target">Folder the content goes to; it is created when missing</param>
        /// <param name="actionNr">1 copies, 2 moves</param>
        /// <param name="subFolderNr">1 files and subfolders ("Include"), 2 only the subfolders ("Only"), 3 only the files ("Exclude")</param>
        /// <param name="overwrite">Replace files already present in the target</param>
        /// <param name="exclusions">Anchored regexes (made by folderTransfer) matched against file and folder names</param>
        public void copyFolder(DirectoryInfo source, DirectoryInfo target, int actionNr, int subFolderNr, bool overwrite, string[] exclusions)
        {
            if (!target.Exists)
            {
                target.Create();
            }

            // The files directly in this folder, unless only subfolders are wanted.
            if (subFolderNr != 2)
            {
                foreach (FileInfo file in source.GetFiles())
                {
                    if (exclusions.Any(exclusion => Regex.IsMatch(file.Name, exclusion)))
                    {
                        continue;
                    }

                    string targetFile = Path.Combine(target.FullName, file.Name);

                    // Without overwrite an existing target file makes CopyTo/MoveTo throw, so the
                    // step ends in an error, as the whole-folder copy does in folderTransfer.
                    if (actionNr == 1)
                    {
                        file.CopyTo(targetFile, overwrite);
                    }
                    else
                    {
                        if (overwrite && File.Exists(targetFile))
                        {
                            File.Delete(targetFile);
                        }
                        file.MoveTo(targetFile);
                    }
                }
            }

            // Subfolders are taken whole (their files and all their subfolders), unless only the
            // files of the top folder are wanted. Exclusions apply at every level, to folder names
            // as well as file names.
            if (subFolderNr != 3)
            {
                foreach (DirectoryInfo subFolder in source.GetDirectories())
                {
                    if (exclusions.Any(exclusion => Regex.IsMatch(subFolder.Name, exclusion)))
                    {
                        continue;
                    }

                    copyFolder(subFolder, new DirectoryInfo(Path.Combine(target.FullName, subFolder.Name)), actionNr, 1, overwrite, exclusions);
                }
            }

            // A move removes the source folder once everything has left it. Excluded or skipped
            // entries keep it (and their parent folders) in place.
            if (actionNr == 2 && source.GetFileSystemInfos().Length == 0)
            {
                source.Delete();
            }
        }


        /// <summary>
        /// Method opening a folder in the Windows Explorer
        /// </summary>
        /// <param name="currentTaskMethod">Method Object</param>
        /// <returns>Result of method execution</returns>
        public MethodResult openFolder(Method currentTaskMethod)
        {
            MethodResult result = new MethodResult();

            try
            {
                string folder = utils.parseFormula(currentTaskMethod.Parameters[0]);

                if (!Directory.Exists(folder))
                {
                    throw new DirectoryNotFoundException("Folder not found: " + folder);
                }

                Process.Start("explorer.exe", "\"" + folder + "\"");

                result.Status = "Active";
                result.ErrorCode = "0";
                result.ErrorMessage = "-";
            }
            catch (Exception exp)
            {
                result.Status = "Error";
                result.ErrorCode = "1";
                result.ErrorMessage = exp.Message;
            }

            return result;
        }


        /// <summary>
        /// Method renaming a file
        /// </summary>
        /// <param name="currentTaskMethod">Method Object</param>
        /// <returns>Result of method execution</returns>
        public MethodResult renameFile(Method currentTaskMethod)
        {
            MethodResult result = new MethodResult();

            try
            {
                string source = utils.parseFormula(currentTaskMethod.Parameters[0]);
                string newName = utils.parseFormula(currentTaskMethod.Parameters[1]);
                bool overwrite = currentTaskMethod.Parameters[2].ToLower() == "true";

                if (!File.Exists(source))
                {
                    throw new FileNotFoundException("File not found: " + source);
                }

                // A bare name (or a relative path) is taken inside the file's own folder; a full
                // path also moves the file there.
                string target = newName;
                if (!Path.IsPathRooted(newName))
                {
                    target = Path.Combine(Path.GetDirectoryName(source), newName);
                }

                // A change of letter case only names the same file, which must not be deleted.
                if (File.Exists(target) && !string.Equals(Path.GetFullPath(source), Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase))
                {
                    if (!overwrite)
                    {
                        throw new IOException("File already exists: " + target);
                    }
                    File.Delete(target);
                }

                File.Move(source, target);

                result.Status = "Active";
                result.ErrorCode = "0";
                result.ErrorMessage = "-";
            }
            catch (Exception exp)
            {
                result.Status = "Error";
                result.ErrorCode = "1";
                result.ErrorMessage = exp.Message;
            }

            return result;
        }


        /// <summary>
        /// Method renaming a folder
        /// </summary>
        /// <param name="currentTaskMethod">Method Object</param>
        /// <returns>Result of method execution</returns>
        public MethodResult renameFolder(Method currentTaskMethod)
        {
            MethodResult result = new MethodResult();

            try
            {
                string source = utils.parseFormula(currentTaskMethod.Parameters[0]).TrimEnd('\\', '/');
                string newName = utils.parseFormula(currentTaskMethod.Parameters[1]).TrimEnd('\\', '/');
                bool overwrite = currentTaskMethod.Parameters[2].ToLower() == "true";

                if (!Directory.Exists(source))
                {
                    throw new DirectoryNotFoundException("Folder not found: " + source);
                }

                // A bare name is taken beside the folder, in its parent folder.
                string target = newName;
                if (!Path.IsPathRooted(newName))
                {
                    target = Path.Combine(Path.GetDirectoryName(source), newName);
                }

                if (Directory.Exists(target) && !string.Equals(Path.GetFullPath(source), Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase))
                {
                    if (!overwrite)
                    {
                        throw new IOException("Folder already exists: " + target);
                    }
                    // Overwrite replaces the existing folder with all its content.
                    Directory.Delete(target, true);
                }

                Directory.Move(source, target);

                result.Status = "Active";
                result.ErrorCode = "0";
                result.ErrorMessage = "-";
            }
            catch (Exception exp)
            {
                result.Status = "Error";
                result.ErrorCode = "1";
                result.ErrorMessage = exp.Message;
            }

            return result;
        }


        /// <summary>
        /// Method restoring the task configs from a folder written by "Backup task configs"
        /// </summary>
        /// <param name="currentTaskMethod">Method Object</param>
        /// <returns>Result of method execution</returns>
        public MethodResult restoreConfigs(Method currentTaskMethod)
        {
            MethodResult result = new MethodResult();

            try
            {
                string target = utils.parseFormula(currentTaskMethod.Parameters[1]);
                string backupFolder = utils.parseFormula(currentTaskMethod.Parameters[2]);
                bool overwrite = currentTaskMethod.Parameters[3].ToLower() == "true";

                // The config folder is found as the backup finds it: the one under the current
                // directory wins, then the one under the user's Documents folder. If neither
                // exists, the configured folder (parameter 1) is used.
                if (!Directory.Exists(Environment.CurrentDirectory + @"\config"))
                {
                    if (Directory.Exists(Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\CalvaRex\\config\\"))
                    {
                        target = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\CalvaRex\\" + @"\config";
                    }
                }
                else
                {
                    target = Environment.CurrentDirectory + @"\config";
                }

                if (!Directory.Exists(backupFolder))
                {
                    throw new DirectoryNotFoundException("Backup folder not found: " + backupFolder);
                }

                // The backup holds the content of the config folder, so it is copied back whole,
                // with its subfolders.
                copyFolder(new DirectoryInfo(backupFolder), new DirectoryInfo(target), 1, 1, overwrite, new string[] { });

                result.Status = "Active";
                result.ErrorCode = "0";
                result.ErrorMessage = "-";
            }
            catch (Exception exp)
            {
                result.Status = "Error";
                result.ErrorCode = "1";
                result.ErrorMessage = exp.Message;
            }

            return result;
        }

        #endregion

        #region Computer

        /// <summary>
        /// Method locking the computer, logging off the user, restarting or shutting down the computer
        /// </summary>
        /// <param name="currentTaskMethod">Method Object</param>
        /// <returns>Result of method execution</returns>
        public MethodResult changeComputerState(Method currentTaskMethod)
        {
            MethodResult result = new MethodResult();

            try
            {
                if (currentTaskMethod.Type == "Lock computer")
                {
                    LockWorkStation();
                }
                else if (currentTaskMethod.Type == "Log off from computer")
                {
                    // EWX_LOGOFF (0) with EWX_FORCEIFHUNG (0x10): programs that do not answer are
                    // closed rather than holding up the log off.
                    if (!ExitWindowsEx(0x00000000 | 0x00000010, 0))
                    {
                        throw new Exception("Log off failed");
                    }
                }
                else
                {
                    // Restart and shut down need the shutdown privilege, which ExitWindowsEx
                    // does not enable itself; shutdown.exe does, for any user allowed to shut
                    // the computer down.
                    ProcessStartInfo procStartInfo = new ProcessStartInfo();
                    procStartInfo.FileName = "shutdown.exe";
                    procStartInfo.Arguments = currentTaskMethod.Type == "Restart computer" ? "/r /t 0" : "/s /t 0";
                    procStartInfo.UseShellExecute = false;
                    procStartInfo.CreateNoWindow = true;

                    using (Process proc = Process.Start(procStartInfo))
                    {
                        proc.WaitForExit();
                        if (proc.ExitCode != 0)
                        {
                            throw new Exception("shutdown.exe ended with exit code " + proc.ExitCode.ToString());
                        }
                    }
                }

                result.Status = "Active";
                result.ErrorCode = "0";
                result.ErrorMessage = "-";
            }
            catch (Exception exp)
            {
                result.Status = "Error";
                result.ErrorCode = "1";
                result.ErrorMessage = exp.Message;
            }

            return result;
        }


        /// <summary>
        /// Method showing a message window to the user
        /// </summary>
        /// <param name="currentTaskMethod">Method Object</param>
        /// <returns>Result of method execution</returns>
        public MethodResult displayMessage(Method currentTaskMethod)
        {
            MethodResult result = new MethodResult();

            try
            {
                string message = utils.parseFormula(currentTaskMethod.Parameters[0]);
                // "true" keeps the step (and a sequential task) waiting until the message is closed.
                bool waitForClose = currentTaskMethod.Parameters[1].ToLower() == "true";

                // Steps run on worker threads, so the window is made on a thread that can own one:
                // the application's UI thread when there is one, else a thread of its own.
                if (System.Windows.Application.Current != null)
                {
                    System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        CalvaRex.MessageWindow window = new CalvaRex.MessageWindow();
                        window.messageText.Text = message;
                        if (waitForClose)
                        {
                            window.ShowDialog();
                        }
                        else
                        {
                            window.Show();
                        }
                    }));
                }
                else
                {
                    Exception windowError = null;
                    Thread windowThread = new Thread(() =>
                    {
                        try
                        {
                            CalvaRex.MessageWindow window = new CalvaRex.MessageWindow();
                            window.messageText.Text = message;
                            window.ShowDialog();
                        }
                        catch (Exception exp)
                        {
                            windowError = exp;
                        }
                    });
                    windowThread.SetApartmentState(ApartmentState.STA);
                    windowThread.IsBackground = true;
                    windowThread.Start();
                    if (waitForClose)
                    {
                        windowThread.Join();
                        if (windowError != null)
                        {
                            throw windowError;
                        }
                    }
                }

                result.Status = "Active";
                result.ErrorCode = "0";
                result.ErrorMessage = "-";
            }
            catch (Exception exp)
            {
                result.Status = "Error";
                result.ErrorCode = "1";
                result.ErrorMessage = exp.Message;
            }

            return result;
        }


        /// <summary>
        /// Method printing a document on the default printer, with the program Windows has
        /// registered to print that file type
        /// </summary>
        /// <param name="currentTaskMethod">Method Object</param>
        /// <returns>Result of method execution</returns>
        public MethodResult printDocument(Method currentTaskMethod)
        {
            MethodResult result = new MethodResult();

            try
            {
                string document = utils.parseFormula(currentTaskMethod.Parameters[0]);

                if (!File.Exists(document))
                {
                    throw new FileNotFoundException("File not found: " + document);
                }

                // The "print" verb sends the file to the system default printer, the one the
                // action editor shows.
                ProcessStartInfo procStartInfo = new ProcessStartInfo();
                procStartInfo.FileName = document;
                procStartInfo.Verb = "print";
                procStartInfo.UseShellExecute = true;
                procStartInfo.CreateNoWindow = true;
                procStartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                Process.Start(procStartInfo);

                result.Status = "Active";
                result.ErrorCode = "0";
                result.ErrorMessage = "-";
            }
            catch (Exception exp)
            {
                result.Status = "Error";
                result.ErrorCode = "1";
                result.ErrorMessage = exp.Message;
            }

            return result;
        }

        #endregion

        #region Scripts

        /// <summary>
        /// Method running a VB script with the Windows Script Host (cscript)
        /// </summary>
        /// <param name="currentTaskMethod">Method Object</param>
        /// <returns>Result of method execution</returns>
        public MethodResult runVBScript(Method currentTaskMethod)
        {
            MethodResult result = new MethodResult();

            try
            {
                string script = utils.parseFormula(currentTaskMethod.Parameters[0]);
                string arguments = currentTaskMethod.Parameters[1];

                // Batch mode ("true", the default) suppresses the script's message boxes and
                // prompts, which would otherwise wait for a user who is not there.
                string options = "//Nologo";
                if (currentTaskMethod.Parameters[4].ToLower() == "true")
                {
                    options = options + " //B";
                }

                result = runScriptProcess("cscript.exe", options + " \"" + script + "\" " + arguments, script);
            }
            catch (Exception exp)
            {
                result.Status = "Error";
                result.ErrorCode = "1";
                result.ErrorMessage = exp.Message;
            }

            return result;
        }


        /// <summary>
        /// Method running a Python or an R script
        /// </summary>
        /// <param name="currentTaskMethod">Method Object</param>
        /// <returns>Result of method execution</returns>
        public MethodResult runPythonOrRScript(Method currentTaskMethod)
        {
            MethodResult result = new MethodResult();

            try
            {
                string script = utils.parseFormula(currentTaskMethod.Parameters[0]);
                string arguments = currentTaskMethod.Parameters[1];
                string interpreter = utils.parseFormula(currentTaskMethod.Parameters[2]);

                // Without an interpreter path the one on the PATH is used.
                if (interpreter == "")
                {
                    interpreter = currentTaskMethod.Type == "Run an R script" ? "Rscript" : "python";
                }

                result = runScriptProcess(interpreter, "\"" + script + "\" " + arguments, script);
            }
            catch (Exception exp)
            {
                result.Status = "Error";
                result.ErrorCode = "1";
                result.ErrorMessage = exp.Message;
            }

            return result;
        }


        /// <summary>
        /// Method running a Powershell script
        /// </summary>
        /// <param name="currentTaskMethod">Method Object</param>
        /// <returns>Result of method execution</returns>
        public MethodResult runPowershellScript(Method currentTaskMethod)
        {
            MethodResult result = new MethodResult();

            try
            {
                string script = utils.parseFormula(currentTaskMethod.Parameters[0]);
                string arguments = currentTaskMethod.Parameters[1];

                // The execution policy is bypassed for this one process only, so a script file
                // runs on a computer whose policy is still the default "Restricted".
                result = runScriptProcess("powershell.exe", "-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"" + script + "\" " + arguments, script);
            }
            catch (Exception exp)
            {
                result.Status = "Error";
                result.ErrorCode = "1";
                result.ErrorMessage = exp.Message;
            }

            return result;
        }


        /// <summary>
        /// Method running a Javascript file
        /// </summary>
        /// <param name="currentTaskMethod">Method Object</param>
        /// <returns>Result of method execution</returns>
        public MethodResult runJavascript(Method currentTaskMethod)
        {
            MethodResult result = new MethodResult();

            try
            {
                string script = utils.parseFormula(currentTaskMethod.Parameters[0]);
                string arguments = currentTaskMethod.Parameters[1];
                string interpreter = utils.parseFormula(currentTaskMethod.Parameters[2]);

                // Without an interpreter path (for example node.exe) the script runs as JScript
                // in the Windows Script Host.
                if (interpreter == "")
                {
                    result = runScriptProcess("cscript.exe", "//Nologo //E:JScript \"" + script + "\" " + arguments, script);
                }
                else
                {
                    result = runScriptProcess(interpreter, "\"" + script + "\" " + arguments, script);
                }
            }
            catch (Exception exp)
            {
                result.Status = "Error";
                result.ErrorCode = "1";
                result.ErrorMessage = exp.Message;
            }

            return result;
        }


        /// <summary>
        /// Runs an interpreter without a window in the script's folder and waits for it. Exit code
        /// 0 is success; any other code is the step's ErrorCode, with the script's error output
        /// (or the exit code) as its message.
        /// </summary>
        private MethodResult runScriptProcess(string interpreter, string arguments, string script)
        {
            MethodResult result = new MethodResult();

            if (!File.Exists(script))
            {
                throw new FileNotFoundException("Script not found: " + script);
            }

            ProcessStartInfo procStartInfo = new ProcessStartInfo();
            procStartInfo.FileName = interpreter;
            procStartInfo.Arguments = arguments.Trim();
            procStartInfo.WorkingDirectory = Path.GetDirectoryName(Path.GetFullPath(script));
            procStartInfo.UseShellExecute = false;
            procStartInfo.CreateNoWindow = true;
            procStartInfo.RedirectStandardOutput = true;
            procStartInfo.RedirectStandardError = true;

            using (Process proc = Process.Start(procStartInfo))
            {
                // Both outputs are drained, the error output on its own task, so a script that
                // writes much to either cannot stall on a full pipe.
                System.Threading.Tasks.Task<string> errorOutput = proc.StandardError.ReadToEndAsync();
                proc.StandardOutput.ReadToEnd();
                proc.WaitForExit();
                string errors = errorOutput.Result.Trim();

                if (proc.ExitCode == 0)
                {
                    result.Status = "Active";
                    result.ErrorCode = "0";
                    result.ErrorMessage = "-";
                }
                else
                {
                    result.Status = "Error";
                    result.ErrorCode = proc.ExitCode.ToString();
                    result.ErrorMessage = errors != "" ? errors : "Script ended with exit code " + proc.ExitCode.ToString();
                }
            }

            return result;
        }

        #endregion

        #region Web

        /// <summary>
        /// Method opening a website in the default browser
        /// </summary>
        /// <param name="currentTaskMethod">Method Object</param>
        /// <returns>Result of method execution</returns>
        public MethodResult openWebsite(Method currentTaskMethod)
        {
            MethodResult result = new MethodResult();

            try
            {
                string url = utils.parseFormula(currentTaskMethod.Parameters[0]);

                // An address typed without a scheme ("www.example.com") would be taken for a file.
                if (!url.Contains("://"))
                {
                    url = "http://" + url;
                }

                ProcessStartInfo procStartInfo = new ProcessStartInfo();
                procStartInfo.FileName = url;
                procStartInfo.UseShellExecute = true;
                Process.Start(procStartInfo);

                result.Status = "Active";
                result.ErrorCode = "0";
                result.ErrorMessage = "-";
            }
            catch (Exception exp)
            {
                result.Status = "Error";
                result.ErrorCode = "1";
                result.ErrorMessage = exp.Message;
            }

            return result;
        }


        /// <summary>
        /// Method downloading a file from a website
        /// </summary>
        /// <param name="currentTaskMethod">Method Object</param>
        /// <returns>Result of method execution</returns>
        public MethodResult httpDownload(Method currentTaskMethod)
        {
            MethodResult result = new MethodResult();

            try
            {
                string url = utils.parseFormula(currentTaskMethod.Parameters[0]);
                string target = utils.parseFormula(currentTaskMethod.Parameters[1]);
                bool overwrite = currentTaskMethod.Parameters[4].ToLower() == "true";

                // As for file copies, a target without an extension (or an existing folder) is a
                // folder, and the file keeps the name it has in the address.
                if (!Path.HasExtension(target) || Directory.Exists(target))
                {
                    target = Path.Combine(target, Path.GetFileName(new Uri(url).LocalPath));
                }

                string targetFolder = Path.GetDirectoryName(target);
                if (targetFolder != "" && !Directory.Exists(targetFolder))
                {
                    Directory.CreateDirectory(targetFolder);
                }

                if (File.Exists(target) && !overwrite)
                {
                    throw new IOException("File already exists: " + target);
                }

                ServicePointManager.SecurityProtocol = ServicePointManager.SecurityProtocol | SecurityProtocolType.Tls12;
                using (WebClient downloadClient = new WebClient())
                {
                    downloadClient.DownloadFile(url, target);
                }

                result.Status = "Active";
                result.ErrorCode = "0";
                result.ErrorMessage = "-";
            }
            catch (Exception exp)
            {
                result.Status = "Error";
                result.ErrorCode = "1";
                result.ErrorMessage = exp.Message;
            }

            return result;
        }

        #endregion
    }
}
