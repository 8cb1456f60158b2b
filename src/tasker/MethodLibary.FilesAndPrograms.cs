/*
 * Carries out task steps that copy, move or delete files and folders, create folders, start and
 * stop programs, and zip or unzip files. Each method reads positional string parameters from a
 * Method object and expands path parameters through utils.parseFormula. It then does the work and
 * reports a MethodResult. On success that result holds Status "Active", ErrorCode "0" and
 * ErrorMessage "-"; an exception inside the try block gives Status "Error", ErrorCode "1" and the
 * exception message instead. The methods share no state with each other beyond the utils helper.
 */
using System;
using System.Linq;
using System.IO;
using System.Diagnostics;
using System.Threading;
using CalvaRex;
using Microsoft.CSharp;
using System.Windows;
using System.Configuration.Install;

namespace tasker
{
    public partial class MethodLibary
    {
        #region Files and folders


        /// <summary>
        /// Method copying, moving or deleting file(s)
        /// </summary>
        /// <param name="currentTaskMethod">Method Object</param>
        /// <returns>Result of method execution</returns>
        public MethodResult fileTransfer(Method currentTaskMethod)
        {
            // Parameters are [0] action ("Copy", "Move" or "Delete"), [1] source path, [2] target
            // path and [3] overwrite flag. bool.Parse accepts only "True" or "False" in any case,
            // and any other text throws, so the method returns an Error result.
            MethodResult result = new MethodResult();

            try
            {
                string action = currentTaskMethod.Parameters[0];
                string source = utils.parseFormula(currentTaskMethod.Parameters[1]);
                string target = utils.parseFormula(currentTaskMethod.Parameters[2]);
                bool overwrite = bool.Parse(currentTaskMethod.Parameters[3]);
                // The source folder is where wildcard matches are listed, e.g. source
                // "C:\in\*.txt" gives folder "C:\in" and the search pattern "*.txt".
                string sourceFolder = Path.GetDirectoryName(source);

                string targetFolder = "";
                // For Copy and Move the parent folder of the target is created before anything
                // else. For Delete the target parameter is ignored and targetFolder stays empty.
                if (action != "Delete") {
                    targetFolder = Path.GetDirectoryName(target);
                    if (!Directory.Exists(targetFolder))
                    {
                        Directory.CreateDirectory(targetFolder);
                    }
                }

                
                


                DirectoryInfo d = new DirectoryInfo(sourceFolder);

                // Only a "*" selects the wildcard branch, and GetFiles matches the top level of
                // the source folder only. Each matched file keeps its own name inside the target's
                // parent folder, e.g. target "C:\out\x.txt" sends every match into "C:\out".
                if (source.Contains("*"))
                {
                    foreach (FileInfo file in d.GetFiles(Path.GetFileName(source)))
                    {
                        if (action == "Copy")
                        {
                            // With overwrite off, an existing target file is skipped instead of
                            // letting File.Copy throw, so one clash does not stop the remaining
                            // files.
                            if (overwrite || !File.Exists(targetFolder + @"\" + file.Name))
                            {
                                File.Copy(file.FullName, targetFolder + @"\" + file.Name, overwrite);
                            }
                        }
                        else if (action == "Move")
                        {
                            // File.Move does not replace an existing file, so with overwrite on
                            // the old target is deleted first. With overwrite off the source file
                            // is left where it is.
                            if (overwrite && File.Exists(targetFolder + @"\" + file.Name))
                            {
                                File.Delete(targetFolder + @"\" + file.Name);
                            }

                            if (!File.Exists(targetFolder + @"\" + file.Name))
                            {
                                File.Move(file.FullName, targetFolder + @"\" + file.Name);
                            }
                        }
                        else if (action == "Delete")
                        {
                            File.Delete(file.FullName);
                        }
                    }
                }
                else
                {
                    if (action == "Copy")
                    {
                        // A target with no extension is treated as a folder, created when missing,
                        // and the source file name is appended to it. A target file with no
                        // extension, or a folder whose name contains a dot, is read the other way.
                        if (!Path.HasExtension(target))
                        {
                            // CreateDirectory does nothing when the folder already exists, so an
                            // existing target folder is reused.
                            Directory.CreateDirectory(target);
                            target = target+@"\"+Path.GetFileName(source);
                        }
                        File.Copy(source, target, overwrite);
                    }
                    else if (action == "Move")
                    {
                        if (!Path.HasExtension(target))
                        {
                            Directory.CreateDirectory(target);
                            target = target + @"\" + Path.GetFileName(source);
                        }
                        // Same replace-or-skip rule as the wildcard move: a skipped move leaves
                        // the source in place and still reports success.
                        if (overwrite && File.Exists(target))
                        {
                            File.Delete(target);
                        }
                        if (!File.Exists(target))
                        {
                            File.Move(source, target);
                        }
                       
                    }
                    else if (action == "Delete")
                    {
                        // A missing file raises no exception here, so the method still ends on the
                        // success path.
                        if (File.Exists(source))
                        {
                            File.Delete(source);
                        }
                        else
                        {
                            result.ErrorMessage = "File not found";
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
        /// Method copying, moving, deleting folder(s)
        /// </summary>
        /// <param name="currentTaskMethod">Method Object</param>
        /// <returns>Result of method execution</returns>
        public MethodResult folderTransfer(Method currentTaskMethod)
        {
            // Parameters are [0] action, [1] source folder, [2] target folder, [3] overwrite flag,
            // [4] subfolder mode and, optionally, [5] exclusions separated by ";".
            MethodResult result = new MethodResult();

            try
            {
                string action = currentTaskMethod.Parameters[0];
                string source = utils.parseFormula(currentTaskMethod.Parameters[1]);
                string target = utils.parseFormula(currentTaskMethod.Parameters[2]);
                bool overwrite = bool.Parse(currentTaskMethod.Parameters[3]);
                string subfolder = currentTaskMethod.Parameters[4];
                string exclusions = "";

                if (currentTaskMethod.Parameters.Count>5) {
                    exclusions = currentTaskMethod.Parameters[5];
                }

                // An empty subfolder mode counts as "Include", which lets the fast whole-tree path
                // below apply.
                if (subfolder == "")
                {
                    subfolder = "Include";
                }

                string[] lsExclusions = new string[] { };
                if (exclusions != "")
                {
                    lsExclusions = exclusions.Split(';');
                }

                for (int i = 0; i < lsExclusions.Length; i++)
                {
                    // Each exclusion becomes an anchored regular expression in which only "*" is a
                    // wildcard. For example "*.tmp" escapes to "\*\.tmp", and the "\*" is then
                    // replaced with ".*", giving "^.*\.tmp$". Every other character stays literal.
                    lsExclusions[i] = "^" + System.Text.RegularExpressions.Regex.Escape(lsExclusions[i]).Replace("\\*", ".*") + "$";
                }

              

                // For the "Backup task configs" step type the source is swapped for the config
                // folder under the working directory when that exists. Failing that, it uses
                // CalvaRex\config under the user's Documents folder; if neither exists, the parsed
                // source parameter is kept.
                if (currentTaskMethod.Type == "Backup task configs")
                {
                    if (!Directory.Exists(Environment.CurrentDirectory+ @"\config")) {
                        if (Directory.Exists(Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\CalvaRex\\config\\"))
                        {
                            source = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\CalvaRex\\" + @"\config";
                        }
                    }
                    else {
                        source = Environment.CurrentDirectory + @"\config";
                    }
                }
                

                // The target is created for every action except Delete, before either copy branch
                // runs.
                if (!Directory.Exists(target) && action!="Delete")
                {
                    Directory.CreateDirectory(target);
                }

                if (action == "Delete")
                {
                    // Delete removes the whole source folder and its contents, ignoring the
                    // target, subfolder mode and exclusions.
                    Microsoft.VisualBasic.FileIO.FileSystem.DeleteDirectory(source, Microsoft.VisualBasic.FileIO.DeleteDirectoryOption.DeleteAllContents);
                }
                else if (exclusions == "" && subfolder == "Include")
                {
                    // With no exclusions and subfolder mode "Include", the whole tree is copied or
                    // moved through the VisualBasic FileSystem helpers, passing the overwrite
                    // flag. An action other than Copy or Move does nothing on this path.
                    if (action == "Copy")
                    {

                        Microsoft.VisualBasic.FileIO.FileSystem.CopyDirectory(source, target, overwrite);
                    }

                    if (action == "Move")
                    {
                        Microsoft.VisualBasic.FileIO.FileSystem.MoveDirectory(source, target, overwrite);
                    }
                }
                else
                {
                    DirectoryInfo dSource = new DirectoryInfo(source);
                    DirectoryInfo dTarget = new DirectoryInfo(target);

                    int subFolderNr = -1;

                    // The modes become numeric codes for copyFolder. "Include" gives 1, "Only"
                    // gives 2 and any other text gives 3.
                    if (subfolder == "Include")
                    {
                        subFolderNr = 1;
                    }
                    else if (subfolder == "Only")
                    {
                        subFolderNr = 2;
                    }
                    else
                    {
                        subFolderNr = 3;
                    }

                    int actionNr = -1;
                    // "Copy" gives action code 1, and any other action, including an unrecognised
                    // one, gives 2.
                    if (action == "Copy")
                    {
                        actionNr = 1;
                    }
                    else
                    {
                        actionNr = 2;
                    }


                    copyFolder(dSource, dTarget, actionNr, subFolderNr, overwrite, lsExclusions);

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
        /// Method creating folder
        /// </summary>
        /// <param name="currentTaskMethod">Method Object</param>
        /// <returns>Result of method execution</returns>
        public MethodResult folderCreate(Method currentTaskMethod)
        {
            MethodResult result = new MethodResult();
            // The folder is parsed before the try block, so a missing parameter or an exception
            // from parseFormula reaches the caller instead of becoming an Error result.
            string folder = utils.parseFormula(currentTaskMethod.Parameters[0]);

            try
            {
                if (!Directory.Exists(folder))
                {
                    Directory.CreateDirectory(folder);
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

        #region Programs & Processes
        /// <summary>
        ///  Method for executing programs, batch scripts etc. 
        /// </summary>
        /// <param name="currentTaskMethod"></param>
        /// <param name="serviceRun">If task is running in service</param>
        /// <returns>Result of method execution</returns>
        public MethodResult runProgram(Method currentTaskMethod, bool serviceRun)
        {
            // Parameters are [0] program path, which is expanded and also supplies the working
            // directory, [1] arguments passed as written without formula expansion, and [2] "true"
            // in any case to wait for the program to exit. Parameters[2] is read only after the
            // program has started, so a missing entry throws once it is already running.
            MethodResult result = new MethodResult();

            try
            {
                System.Diagnostics.ProcessStartInfo procStartInfo = new System.Diagnostics.ProcessStartInfo();

                procStartInfo.FileName = utils.parseFormula(currentTaskMethod.Parameters[0]);
                procStartInfo.WorkingDirectory = Path.GetDirectoryName(utils.parseFormula(currentTaskMethod.Parameters[0]));
                procStartInfo.Arguments = currentTaskMethod.Parameters[1];



                if (serviceRun)
                {
                    // Without shell execution the file is started directly, so in a service run
                    // FileName must be an executable, and no window is created. Otherwise the .NET
                    // Framework default of shell execution applies, which opens documents in their
                    // associated program.
                    procStartInfo.UseShellExecute = false;
                    procStartInfo.CreateNoWindow = true;
                }

                Process proc = System.Diagnostics.Process.Start(procStartInfo);

                // The interactive branch polls every 100 ms until the program shows a main window
                // title, for at most 30 seconds, so a program that never gets a titled window does
                // not hold the step. Exceptions from it, for example when the process exits, are
                // swallowed. Process.Start gives null when the shell hands a document to a program
                // that is already running, and then there is no process to wait for.
                if (proc != null && !serviceRun && !proc.HasExited)
                {
                    try
                    {
                        DateTime windowDeadline = DateTime.Now.AddSeconds(30);
                        while (string.IsNullOrEmpty(proc.MainWindowTitle) && DateTime.Now < windowDeadline)
                        {
                            Thread.Sleep(100);
                            proc.Refresh();
                        }
                    }
                    catch (Exception) { }
                }

                // WaitForExit has no timeout, so this step blocks until the program ends.
                if (proc != null && (currentTaskMethod.Parameters[2].ToLower() == "true") && !proc.HasExited)
                {
                    proc.WaitForExit();
                }
                if (proc != null)
                {
                    // Dispose releases only the process handle; a program that was not waited on
                    // keeps running.
                    proc.Dispose();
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
        /// Method for stopping programs and processes
        /// </summary>
        /// <param name="currentTaskMethod">Method object</param>
        /// <returns>Results of method execution</returns>
        public MethodResult stopProgram(Method currentTaskMethod)
        {
            MethodResult result = new MethodResult();
            try
            {

                    // The process name is the path without folder and extension, e.g.
                    // "C:\tools\app.exe" gives "app". Every running process with that name is
                    // killed, whoever started it. If no process matches, the loop does nothing and
                    // success is reported.
                    foreach (Process clsProcess in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(utils.parseFormula(currentTaskMethod.Parameters[0]))))
                    {
                        // If one Kill throws, for example on access denied, the loop stops and an
                        // Error result is returned, while processes already killed stay stopped.
                        clsProcess.Kill();
                    }
                
                result.Status = "Active";
                result.ErrorCode = "0";
                result.ErrorMessage = "-";
            }
            catch (Exception ex)
            {
                result.Status = "Error";
                result.ErrorCode = "1";
                result.ErrorMessage = ex.Message;
            }

            return result;
        }

        #endregion

        #region Zip files

        /// <summary>
        /// Method compress files to zip arhiva and decompress back to original files.
        /// </summary>
        /// <param name="currentTaskMethod">Method Object</param>
        /// <returns>Result of method execution</returns>
        public MethodResult zipUnzipFile(Method currentTaskMethod)
        {
            MethodResult result = new MethodResult();

            try
            {
                // Parameters are [1] source, [2] destination and [3] password, where an empty
                // string means no password. The step type chooses zipping; any other type unzips.
                string from = utils.parseFormula(currentTaskMethod.Parameters[1]);
                string to = utils.parseFormula(currentTaskMethod.Parameters[2]);
                

                if (currentTaskMethod.Type == "Zip file / folder")
                {
                    using (Ionic.Zip.ZipFile zip = new Ionic.Zip.ZipFile())
                    {
                        if (currentTaskMethod.Parameters[3] != "") {
                            // The password is set before entries are added, because DotNetZip
                            // applies the Password current at the time an entry is added.
                            zip.Password = currentTaskMethod.Parameters[3];
                        }

                        // Only a source ending in a separator, e.g. "C:\data\", has an empty file
                        // name and is added as a folder with its contents at the archive root.
                        // "C:\data" is handed to AddFile as a single file.
                        if (Path.GetFileName(from)=="")
                        {
                            zip.AddDirectory(from, "");
                        }
                        else
                        {
                            zip.AddFile(from, "");
                        }
                        
                        zip.Save(to);
                    }
                }
                else
                {
                    using (Ionic.Zip.ZipFile zip = Ionic.Zip.ZipFile.Read(from))
                    {

                        if (currentTaskMethod.Parameters[3] != "")
                        {
                            // For reading, the password set here is used when the entries are
                            // extracted below.
                            zip.Password = currentTaskMethod.Parameters[3];
                        }

                        if (!Directory.Exists(to))
                        {
                            Directory.CreateDirectory(to);
                        }
                        // Existing files in the destination are overwritten without prompting.
                        zip.ExtractAll(to, Ionic.Zip.ExtractExistingFileAction.OverwriteSilently);
                    }

                }

                result.Status = "Active";
                result.ErrorCode = "0";
                result.ErrorMessage = "-";
            }
            catch (Exception ex)
            {
                result.Status = "Error";
                result.ErrorCode = "1";
                result.ErrorMessage = ex.Message;
            }

            return result;
        }


        #endregion
    }
}
