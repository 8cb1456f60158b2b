/*
 * Runs each file, folder, archive, config, program, script and download action against real files
 * and processes, calling the MethodLibary method for each action type directly. xUnit creates a
 * new instance for every test, so the constructor gives each test its own uniquely named temp
 * root, and Dispose deletes that root afterwards. The helpers build actions that start out
 * "Active" and create paths and files under the root. Each action returns a Method whose Status is
 * "Active" on success and "Error" on failure, and the asserts check that Status along with what is
 * left on disk. The program test needs a sleep binary on PATH and chmod, the script tests need
 * python3, and the download test runs its own loopback HTTP server.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using tasker;
using Xunit;

namespace CalvaRex.Tests
{
    /// <summary>
    /// File, folder, program, script and web actions, run through MethodLibary as
    /// Scheduler.runMethod calls them, on files each test makes in its own temp folder.
    /// </summary>
    public class FileActionTests : IDisposable
    {
        private readonly string root;
        /// <summary>
        /// One library per test instance, shared by every call within a test.
        /// </summary>
        private readonly MethodLibary methods = new MethodLibary();

        public FileActionTests()
        {
            // The "N" format gives 32 hex digits without dashes, so each test's root folder name
            // is unique.
            root = Path.Combine(Path.GetTempPath(), "calvarex-files-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
        }

        public void Dispose()
        {
            // The Exists check keeps Dispose from throwing if the root is already gone.
            if (Directory.Exists(root))
            {
                Directory.Delete(root, true);
            }
        }

        private static tasker.Method action(string type, params string[] parameters)
        {
            // Status starts as "Active", so a returned "Error" can only come from the action
            // itself; Name is set to the type.
            return new tasker.Method { Name = type, Type = type, Status = "Active", Parameters = new ObservableCollection<string>(parameters) };
        }

        private string at(params string[] parts)
        {
            // Puts the root in front of the parts, so at("out", "b.txt") becomes root/out/b.txt.
            return Path.Combine(new[] { root }.Concat(parts).ToArray());
        }

        private string file(string content, params string[] parts)
        {
            string filePath = at(parts);
            // Parent folders are created first, because File.WriteAllText needs the folder to
            // exist.
            Directory.CreateDirectory(Path.GetDirectoryName(filePath));
            File.WriteAllText(filePath, content);
            return filePath;
        }

        /// <summary>
        /// Polls up to 100 times, 50 ms apart, for about five seconds in all. On timeout it returns
        /// without failing and leaves the next assert to report the problem.
        /// </summary>
        private static void waitFor(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++)
            {
                Thread.Sleep(50);
            }
        }

        [Fact]
        public void CopyMoveDeleteFile()
        {
            string source = file("alpha", "in", "a.txt");

            // The slots are mode, source, target, overwrite "true" and one spare. The "out" folder
            // does not exist yet and ends up created.
            var copied = methods.fileTransfer(action("Copy / move / delete file", "Copy", source, at("out", "b.txt"), "true", ""));
            Assert.Equal("Active", copied.Status);
            Assert.Equal("alpha", File.ReadAllText(at("out", "b.txt")));

            // A target without an extension is a folder, made when it does not exist yet.
            var copiedToFolder = methods.fileTransfer(action("Copy / move / delete file", "Copy", source, at("newcopy"), "true", ""));
            Assert.Equal("Active", copiedToFolder.Status);
            Assert.Equal("alpha", File.ReadAllText(at("newcopy", "a.txt")));

            // Move removes the source and creates the missing "moved" folder.
            var moved = methods.fileTransfer(action("Copy / move / delete file", "Move", source, at("moved", "c.txt"), "true", ""));
            Assert.Equal("Active", moved.Status);
            Assert.False(File.Exists(source));
            Assert.Equal("alpha", File.ReadAllText(at("moved", "c.txt")));

            // Moving into a target without an extension keeps the file's own name, c.txt.
            var movedToFolder = methods.fileTransfer(action("Copy / move / delete file", "Move", at("moved", "c.txt"), at("newmove"), "true", ""));
            Assert.Equal("Active", movedToFolder.Status);
            Assert.False(File.Exists(at("moved", "c.txt")));
            Assert.Equal("alpha", File.ReadAllText(at("newmove", "c.txt")));

            // Delete needs no target and removes the copy made first.
            var deleted = methods.fileTransfer(action("Copy / move / delete file", "Delete", at("out", "b.txt"), "", "true", ""));
            Assert.Equal("Active", deleted.Status);
            Assert.False(File.Exists(at("out", "b.txt")));
        }

        [Fact]
        public void CopyMoveDeleteFolderWithExclusionsAndSubfolderOption()
        {
            // Two top-level files plus a subfolder holding one file of each extension, so the
            // exclusion and subfolder modes can be told apart.
            file("1", "src", "keep.txt");
            file("2", "src", "skip.tmp");
            file("3", "src", "sub", "deep.txt");
            file("4", "src", "sub", "deep.tmp");

            // Subfolders included, "*.tmp" excluded at every level.
            var copied = methods.folderTransfer(action("Copy / move / delete folder", "Copy", at("src"), at("all"), "true", "Include", "*.tmp"));
            Assert.Equal("Active", copied.Status);
            Assert.True(File.Exists(at("all", "keep.txt")));
            Assert.True(File.Exists(at("all", "sub", "deep.txt")));
            Assert.False(File.Exists(at("all", "skip.tmp")));
            Assert.False(File.Exists(at("all", "sub", "deep.tmp")));

            // Only the subfolders.
            var onlySubfolders = methods.folderTransfer(action("Copy / move / delete folder", "Copy", at("src"), at("subs"), "true", "Only", ""));
            Assert.Equal("Active", onlySubfolders.Status);
            Assert.False(File.Exists(at("subs", "keep.txt")));
            Assert.True(File.Exists(at("subs", "sub", "deep.tmp")));

            // Move of the top files without subfolders: excluded files and subfolders stay behind.
            var moved = methods.folderTransfer(action("Copy / move / delete folder", "Move", at("src"), at("top"), "true", "Exclude", "*.tmp"));
            Assert.Equal("Active", moved.Status);
            Assert.True(File.Exists(at("top", "keep.txt")));
            Assert.False(Directory.Exists(at("top", "sub")));
            Assert.False(File.Exists(at("src", "keep.txt")));
            Assert.True(File.Exists(at("src", "skip.tmp")));
            Assert.True(File.Exists(at("src", "sub", "deep.txt")));

            // Moving everything that is left empties and removes the source folder.
            var movedRest = methods.folderTransfer(action("Copy / move / delete folder", "Move", at("src"), at("rest"), "true", "Include", "none"));
            Assert.Equal("Active", movedRest.Status);
            Assert.False(Directory.Exists(at("src")));
            Assert.True(File.Exists(at("rest", "sub", "deep.tmp")));

            // Delete with an empty target removes the whole tree, subfolder included.
            var deleted = methods.folderTransfer(action("Copy / move / delete folder", "Delete", at("all"), "", "true", "Include", ""));
            Assert.Equal("Active", deleted.Status);
            Assert.False(Directory.Exists(at("all")));
        }

        [Fact]
        public void CreateFolderThenRenameFileAndFolder()
        {
            // Both missing levels are created in one action.
            var created = methods.folderCreate(action("Create folder", at("new", "inner"), "", "", "true", ""));
            Assert.Equal("Active", created.Status);
            Assert.True(Directory.Exists(at("new", "inner")));

            string original = file("text", "new", "inner", "report.txt");
            // Slot 1 holds only the new name, so the file stays in its folder.
            var renamedFile = methods.renameFile(action("Rename file", original, "report_final.txt", "true", "", ""));
            Assert.Equal("Active", renamedFile.Status);
            Assert.False(File.Exists(original));
            Assert.Equal("text", File.ReadAllText(at("new", "inner", "report_final.txt")));

            // Renaming the folder carries its files along, so the renamed file shows up under
            // "outer".
            var renamedFolder = methods.renameFolder(action("Rename folder", at("new", "inner"), "outer", "true", "", ""));
            Assert.Equal("Active", renamedFolder.Status);
            Assert.False(Directory.Exists(at("new", "inner")));
            Assert.True(File.Exists(at("new", "outer", "report_final.txt")));
        }

        [Fact]
        public void ZipThenUnzip()
        {
            file("zipped text", "zipme", "a.txt");

            // A source ending in a separator is zipped as a folder.
            var zipped = methods.zipUnzipFile(action("Zip file / folder", "", at("zipme") + Path.DirectorySeparatorChar, at("archive.zip"), "", ""));
            Assert.Equal("Active", zipped.Status);
            Assert.True(File.Exists(at("archive.zip")));

            var unzipped = methods.zipUnzipFile(action("Unzip file", "", at("archive.zip"), at("unzipped"), "", ""));
            Assert.Equal("Active", unzipped.Status);
            // a.txt lands at the top of the output folder, not under "zipme", so the folder's
            // contents were archived.
            Assert.Equal("zipped text", File.ReadAllText(at("unzipped", "a.txt")));
        }

        [Fact]
        public void BackupThenRestoreConfigs()
        {
            // No config folder beside the current directory or in Documents here, so both actions
            // use the configured folder (parameter 1).
            file("original tasks", "config", "config.xml");
            file("original accounts", "config", "accounts", "email.xml");

            // The backup goes through folderTransfer in Copy mode, with the config folder in slot
            // 1 and the backup folder in slot 2.
            var backup = methods.folderTransfer(action("Backup task configs", "Copy", at("config"), at("backup"), "true", "", ""));
            Assert.Equal("Active", backup.Status);
            Assert.True(File.Exists(at("backup", "config.xml")));

            // One file is changed and one deleted, so the restore must overwrite the first and
            // recreate the second.
            File.WriteAllText(at("config", "config.xml"), "changed tasks");
            File.Delete(at("config", "accounts", "email.xml"));

            // Restore reads the config folder from slot 1 and the backup from slot 2, and it also
            // brings back files in subfolders such as accounts.
            var restore = methods.restoreConfigs(action("Restore task configs", "", at("config"), at("backup"), "true", "", ""));
            Assert.Equal("Active", restore.Status);
            Assert.Equal("original tasks", File.ReadAllText(at("config", "config.xml")));
            Assert.Equal("original accounts", File.ReadAllText(at("config", "accounts", "email.xml")));
        }

        [Fact]
        public void RunProgramThenStopIt()
        {
            // A copy of sleep under a name no other process has, since stopProgram ends every
            // process of that name.
            string name = "crx" + Guid.NewGuid().ToString("N").Substring(0, 8);
            string program = at(name);
            // Takes the first PATH folder that holds a file named sleep; First throws if there is
            // none, which fails the test.
            string sleep = Environment.GetEnvironmentVariable("PATH").Split(Path.PathSeparator).Select(folder => Path.Combine(folder, "sleep")).First(File.Exists);
            File.Copy(sleep, program);
            // chmod +x makes the copy executable, and WaitForExit ensures that is done before the
            // program is run.
            Process.Start("chmod", "+x \"" + program + "\"").WaitForExit();

            try
            {
                // "30" is passed to sleep as its argument, which keeps the process alive long
                // enough to be stopped.
                var started = methods.runProgram(action("Run a program", program, "30", "false", "", ""), true);
                Assert.Equal("Active", started.Status);
                // On Unix the process name is the file name, so the random name finds only this
                // copy.
                waitFor(() => Process.GetProcessesByName(name).Length > 0);
                Assert.NotEmpty(Process.GetProcessesByName(name));

                // stopProgram is given the program's full path in slot 0.
                var stopped = methods.stopProgram(action("Stop a program", program, "", "", "", ""));
                Assert.Equal("Active", stopped.Status);
                waitFor(() => Process.GetProcessesByName(name).Length == 0);
                Assert.Empty(Process.GetProcessesByName(name));
            }
            finally
            {
                // Kills any copy still running when an assert failed before the stop.
                foreach (Process left in Process.GetProcessesByName(name))
                {
                    left.Kill();
                }
            }
        }

        [Fact]
        public void RunPythonScript()
        {
            string output = at("python-output.txt");
            // The script writes "ran " plus its second argument into the file named by its first
            // argument.
            string script = file("import sys\nopen(sys.argv[1], 'w').write('ran ' + sys.argv[2])\n", "scripts", "write.py");

            // Slot 1 holds the argument string, with the output path quoted so spaces in the temp
            // path survive; slot 2 holds the interpreter command.
            var ran = methods.runPythonOrRScript(action("Run a Python script", script, "\"" + output + "\" ok", "python3", "", ""));
            Assert.Equal("Active", ran.Status);
            Assert.Equal("ran ok", File.ReadAllText(output));

            // A script that fails reports its exit code and its error output.
            string failing = file("import sys\nsys.stderr.write('bad input')\nsys.exit(3)\n", "scripts", "fail.py");
            // Exit code 3 and the text written to stderr come back as ErrorCode and ErrorMessage.
            var failed = methods.runPythonOrRScript(action("Run a Python script", failing, "", "python3", "", ""));
            Assert.Equal("Error", failed.Status);
            Assert.Equal("3", failed.ErrorCode);
            Assert.Equal("bad input", failed.ErrorMessage);
        }

        [Fact]
        public void DownloadFileFromLocalWebsite()
        {
            // Binding to port 0 lets the system pick a free port, which is read back and released
            // for the HttpListener.
            TcpListener portFinder = new TcpListener(IPAddress.Loopback, 0);
            portFinder.Start();
            int port = ((IPEndPoint)portFinder.LocalEndpoint).Port;
            portFinder.Stop();

            HttpListener server = new HttpListener();
            server.Prefixes.Add("http://127.0.0.1:" + port + "/");
            server.Start();
            // The server answers requests on a background task until the listener stops.
            Task serving = Task.Run(() =>
            {
                while (server.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        // GetContext throws once the listener is stopped, and the break ends the
                        // loop.
                        context = server.GetContext();
                    }
                    catch (Exception)
                    {
                        break;
                    }
                    byte[] body = Encoding.UTF8.GetBytes("a;b\n1;2\n");
                    // Only the report path gets status 200. Other paths get 404 with the same
                    // body, so a download has to go by the status to fail.
                    context.Response.StatusCode = context.Request.Url.AbsolutePath == "/files/report.csv" ? 200 : 404;
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            });

            try
            {
                string url = "http://127.0.0.1:" + port + "/files/report.csv";

                // A target without an extension is a folder; the file keeps its name from the address.
                var downloaded = methods.httpDownload(action("Download file from website", url, at("downloads"), "", "", "true"));
                Assert.Equal("Active", downloaded.Status);
                Assert.Equal("a;b\n1;2\n", File.ReadAllText(at("downloads", "report.csv")));

                // The file now exists, and overwrite "false" turns the second download into an
                // error.
                var notOverwritten = methods.httpDownload(action("Download file from website", url, at("downloads", "report.csv"), "", "", "false"));
                Assert.Equal("Error", notOverwritten.Status);

                // The server's 404 makes the download an error.
                var missing = methods.httpDownload(action("Download file from website", "http://127.0.0.1:" + port + "/files/none.csv", at("downloads"), "", "", "true"));
                Assert.Equal("Error", missing.Status);
            }
            finally
            {
                // Stopping makes GetContext throw, which ends the serving task.
                server.Stop();
                server.Close();
            }
        }

        [Fact]
        public void MissingSourcesAreErrors()
        {
            // Each action given a missing source comes back with Status "Error".
            Assert.Equal("Error", methods.fileTransfer(action("Copy / move / delete file", "Copy", at("none", "a.txt"), at("out", "a.txt"), "true", "")).Status);
            Assert.Equal("Error", methods.folderTransfer(action("Copy / move / delete folder", "Copy", at("none"), at("out1"), "true", "Include", "")).Status);
            Assert.Equal("Error", methods.folderTransfer(action("Copy / move / delete folder", "Copy", at("none"), at("out2"), "true", "Only", "*.tmp")).Status);
            Assert.Equal("Error", methods.renameFile(action("Rename file", at("none.txt"), "other.txt", "true", "", "")).Status);
            Assert.Equal("Error", methods.renameFolder(action("Rename folder", at("none"), "other", "true", "", "")).Status);
            Assert.Equal("Error", methods.zipUnzipFile(action("Unzip file", "", at("none.zip"), at("unzipped"), "", "")).Status);
            Assert.Equal("Error", methods.restoreConfigs(action("Restore task configs", "", at("config"), at("none"), "true", "", "")).Status);
            Assert.Equal("Error", methods.runPythonOrRScript(action("Run a Python script", at("none.py"), "", "python3", "", "")).Status);
        }

        [Fact]
        public void ExistingTargetsWithoutOverwriteAreErrors()
        {
            string source = file("new", "in", "a.txt");
            string target = file("old", "out", "a.txt");
            // Copy with overwrite "false" onto an existing file fails and leaves the old content
            // in place.
            var copied = methods.fileTransfer(action("Copy / move / delete file", "Copy", source, target, "false", ""));
            Assert.Equal("Error", copied.Status);
            Assert.Equal("old", File.ReadAllText(target));

            file("new", "src", "x.txt");
            file("old", "dst", "x.txt");
            // One clashing file makes the folder copy fail, and the existing x.txt keeps its old
            // content.
            var folderCopied = methods.folderTransfer(action("Copy / move / delete folder", "Copy", at("src"), at("dst"), "false", "Exclude", "*.tmp"));
            Assert.Equal("Error", folderCopied.Status);
            Assert.Equal("old", File.ReadAllText(at("dst", "x.txt")));

            // Renaming to a free name succeeds even with overwrite "false".
            var renamed = methods.renameFile(action("Rename file", source, "a_old.txt", "false", "", ""));
            Assert.Equal("Active", renamed.Status);
            file("other", "in", "b.txt");
            // Renaming a second file onto that now-taken name fails, and a_old.txt keeps its
            // content.
            var renamedOnto = methods.renameFile(action("Rename file", at("in", "b.txt"), "a_old.txt", "false", "", ""));
            Assert.Equal("Error", renamedOnto.Status);
            Assert.Equal("new", File.ReadAllText(at("in", "a_old.txt")));

            Directory.CreateDirectory(at("first"));
            Directory.CreateDirectory(at("second"));
            // Renaming a folder onto an existing sibling fails, and the folder keeps its name.
            Assert.Equal("Error", methods.renameFolder(action("Rename folder", at("first"), "second", "false", "", "")).Status);
            Assert.True(Directory.Exists(at("first")));
        }
    }
}
