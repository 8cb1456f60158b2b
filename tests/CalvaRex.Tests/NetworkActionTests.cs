/*
 * Integration tests that drive the MethodLibary FTP, SFTP and e-mail actions and the
 * TriggerLibrary e-mail trigger against servers on the loopback address. Each test checks the
 * returned Status, which is "Active" on success and "Error" on failure, and the files the action
 * leaves behind. Every instance takes a fresh GUID id that goes into remote paths, subjects and
 * the local temp folder, so runs never pick up each other's files or mail. The constructor builds
 * the connection list and the mail account with Protect-ed passwords, the helpers build positional
 * Method actions, and Dispose removes the local folder.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using tasker;
using Xunit;

namespace CalvaRex.Tests
{
    using MethodResult = tasker.MethodResult;
    using Trigger = tasker.Trigger;

    /// <summary>
    /// FTP, SFTP and e-mail actions and the e-mail trigger against the local servers that
    /// tests/servers.sh starts on 127.0.0.1 (ports from the same environment variables, same
    /// user and password). Each test works in its own remote and local names.
    /// </summary>
    public class NetworkActionTests : IDisposable
    {
        const string Host = "127.0.0.1";
        const string User = "calvarex";
        const string Password = "calvarex-pw";
        const string MailUser = "calvarex@localhost";
        /// <summary>
        /// Each port is read once per process, and the fallback is used when the variable is unset,
        /// so these values must match where the servers listen.
        /// </summary>
        static readonly string FtpPort = Environment.GetEnvironmentVariable("CALVAREX_FTP_PORT") ?? "2121";
        static readonly string SftpPort = Environment.GetEnvironmentVariable("CALVAREX_SFTP_PORT") ?? "2222";
        static readonly string SmtpPort = Environment.GetEnvironmentVariable("CALVAREX_SMTP_PORT") ?? "2525";
        static readonly string ImapPort = Environment.GetEnvironmentVariable("CALVAREX_IMAP_PORT") ?? "1143";

        /// <summary>
        /// Used here only to Protect passwords the same way stored configs hold them, since the
        /// actions expect protected values.
        /// </summary>
        readonly UtilLibrary utils = new UtilLibrary();
        readonly MethodLibary methods = new MethodLibary();
        /// <summary>
        /// The "N" format has no dashes, so the id is safe inside file names, remote paths and mail
        /// subjects.
        /// </summary>
        readonly string id = Guid.NewGuid().ToString("N");
        readonly string local;
        /// <summary>
        /// FTP actions name their connection by this host:port string, while SFTP actions name it
        /// by Host alone with the port kept in Port. The first parameter of each action must match
        /// the Host of one entry below.
        /// </summary>
        readonly string ftpHost = Host + ":" + FtpPort;
        readonly List<FTPConnection> ftpAccounts;
        readonly List<EmailAccount> emailAccounts;

        public NetworkActionTests()
        {
            // A separate temp folder per instance keeps downloads of parallel tests apart and lets
            // Dispose delete everything in one call.
            local = Path.Combine(Path.GetTempPath(), "calvarex-net-" + id);
            Directory.CreateDirectory(local);
            ftpAccounts = new List<FTPConnection>
            {
                new FTPConnection { Type = "FTP", Host = ftpHost, Username = User, Pwd = utils.Protect(Password), SSL = "False" },
                new FTPConnection { Type = "SFTP", Host = Host, Port = SftpPort, Username = User, Pwd = utils.Protect(Password) },
            };
            // A single account is enough because every mail is sent from and to MailUser and read
            // back from that same mailbox.
            emailAccounts = new List<EmailAccount> { MailAccount(Password) };
        }

        public void Dispose()
        {
            // The recursive delete also removes the subfolders that downloads created, such as
            // "down" and "back".
            Directory.Delete(local, true);
        }

        /// <summary>
        /// The Name is left empty. The parameters are positional, so their order must follow what
        /// the called library method reads.
        /// </summary>
        static Method Action(string type, params string[] parameters)
        {
            return new Method { Type = type, Name = "", Parameters = new ObservableCollection<string>(parameters) };
        }

        /// <summary>
        /// The ServerParameters hold the SMTP host, port and security first, then the IMAP host,
        /// port and security, with NoSSL set for both. The password argument lets
        /// WrongPasswordsFail build a failing account.
        /// </summary>
        EmailAccount MailAccount(string password)
        {
            return new EmailAccount
            {
                Username = MailUser, Password = utils.Protect(password), DisplayName = "", Server = "Custom",
                ServerParameters = new ObservableCollection<string> { Host, SmtpPort, "NoSSL", Host, ImapPort, "NoSSL" }
            };
        }

        string LocalFile(string name, string content)
        {
            string path = Path.Combine(local, name);
            File.WriteAllText(path, content);
            return path;
        }

        /// <summary>
        /// The action's ErrorMessage becomes the assertion message, so a failed test shows the
        /// action's own reason.
        /// </summary>
        static void Ok(MethodResult result)
        {
            Assert.True(result.Status == "Active", result.ErrorMessage);
        }

        /// <summary>
        /// Sends from and to MailUser so the same account can read the mail back. The attachment
        /// string uses the §File¢path form, and the task and ODBC lists are empty because this mail
        /// type needs neither.
        /// </summary>
        MethodResult Send(string subject, string attachments)
        {
            return methods.sendEmail(Action("Send email with files, images or database data",
                MailUser, MailUser, "", "", subject, "Body of " + subject, attachments, "True", "", ""),
                emailAccounts, new List<TaskConfig>(), new List<CalvaRex.ODBCConnection>());
        }

        [Fact]
        public void FtpFileActions()
        {
            string file = LocalFile("ftp.txt", "ftp " + id);
            string remote = "calvarex-tests/" + id + "/ftp.txt";

            // Uploads into the folder calvarex-tests/id. The file keeps its local name, which
            // makes the remote path equal to remote above.
            Ok(methods.ftpUpload(Action("Upload file with FTP", ftpHost, file, "calvarex-tests/" + id, "true", "", ""), ftpAccounts));
            // The target is a folder, and the next assertion shows the file lands inside it under
            // its remote name.
            Ok(methods.ftpDownload(Action("Download file with FTP", ftpHost, remote, Path.Combine(local, "down"), "true", "", ""), ftpAccounts));
            Assert.Equal("ftp " + id, File.ReadAllText(Path.Combine(local, "down", "ftp.txt")));

            // Transfer between two connections (here the same server) and move: the source goes.
            Ok(methods.ftpTransfer(Action("Transfer file from FTP to FTP", ftpHost, remote, ftpHost, "calvarex-tests/" + id + "/moved.txt",
                "true", "true", local, "", ""), ftpAccounts));
            // Downloading the moved name proves the transfer wrote the content to the new path.
            Ok(methods.ftpDownload(Action("Download file with FTP", ftpHost, "calvarex-tests/" + id + "/moved.txt", Path.Combine(local, "moved.txt"), "true", "", ""), ftpAccounts));
            Assert.Equal("ftp " + id, File.ReadAllText(Path.Combine(local, "moved.txt")));

            Ok(methods.ftpDelete(Action("Delete file with FTP", ftpHost, "calvarex-tests/" + id + "/moved.txt", "", "", "", ""), ftpAccounts));
            // A second delete of the same path fails because the first delete removed the file.
            Assert.Equal("Error", methods.ftpDelete(Action("Delete file with FTP", ftpHost, "calvarex-tests/" + id + "/moved.txt", "", "", "", ""), ftpAccounts).Status);
            // The original path is gone because the transfer ran with move, so downloading it
            // fails.
            Assert.Equal("Error", methods.ftpDownload(Action("Download file with FTP", ftpHost, remote, local, "true", "", ""), ftpAccounts).Status);
        }

        [Fact]
        public void FtpFolderActions()
        {
            // One file sits at the top and one in a subfolder, so the count of 2 checked below
            // proves the recursion reached both levels.
            string folder = Path.Combine(local, "up");
            Directory.CreateDirectory(Path.Combine(folder, "sub"));
            File.WriteAllText(Path.Combine(folder, "a.txt"), "a");
            File.WriteAllText(Path.Combine(folder, "sub", "b.txt"), "b");
            string remote = "calvarex-tests/" + id + "/folder";

            Ok(methods.ftpFolderUpload(Action("Upload folder with FTP", ftpHost, folder, remote, "true", "", ""), ftpAccounts));
            MethodResult download = methods.ftpFolderDownload(Action("Download folder with FTP", ftpHost, remote, Path.Combine(local, "back"), "true", "", ""), ftpAccounts);
            Ok(download);
            // The download reports its count in ErrorMessage even on success.
            Assert.Equal("Files downloaded: 2", download.ErrorMessage);
            Assert.Equal("b", File.ReadAllText(Path.Combine(local, "back", "sub", "b.txt")));

            // A remote folder that does not exist gives Error rather than an empty download.
            Assert.Equal("Error", methods.ftpFolderDownload(Action("Download folder with FTP", ftpHost, remote + "-missing", local, "true", "", ""), ftpAccounts).Status);
        }

        [Fact]
        public void SftpFileActions()
        {
            string file = LocalFile("sftp.txt", "sftp " + id);
            // A bare relative name, unlike the FTP test, so the file is placed relative to the
            // SFTP session's starting directory.
            string remote = "sftp-" + id + ".txt";

            Ok(methods.uploadSFTP(Action("Upload file with SFTP", Host, file, remote, "true", "", "", ""), ftpAccounts));
            Ok(methods.downloadSFTP(Action("Download file with SFTP", Host, remote, Path.Combine(local, "down.txt"), "true", "", "", ""), ftpAccounts));
            Assert.Equal("sftp " + id, File.ReadAllText(Path.Combine(local, "down.txt")));

            // The fifth parameter is false here and true in the next call. The checks below show
            // the first call copied and the second moved.
            Ok(methods.copyMoveSFTP(Action("Copy / move file with SFTP", Host, remote, "sftp-" + id + "-copy.txt", "true", "false", "", ""), ftpAccounts));
            Ok(methods.copyMoveSFTP(Action("Copy / move file with SFTP", Host, "sftp-" + id + "-copy.txt", "sftp-" + id + "-moved.txt", "true", "true", "", ""), ftpAccounts));
            Ok(methods.transferSFTP(Action("Transfer file from SFTP to SFTP", Host, "sftp-" + id + "-moved.txt", Host, "sftp-" + id + "-sent.txt",
                "true", "true", local, "", ""), ftpAccounts));
            Ok(methods.downloadSFTP(Action("Download file with SFTP", Host, "sftp-" + id + "-sent.txt", Path.Combine(local, "sent.txt"), "true", "", "", ""), ftpAccounts));
            Assert.Equal("sftp " + id, File.ReadAllText(Path.Combine(local, "sent.txt")));

            // The copy was moved and the moved file transferred with move, so only two are left.
            Assert.Equal("Error", methods.deleteSFTP(Action("Delete file with SFTP", Host, "sftp-" + id + "-copy.txt", "", "", "", "", ""), ftpAccounts).Status);
            // Fails because the transfer with move removed "-moved.txt".
            Assert.Equal("Error", methods.downloadSFTP(Action("Download file with SFTP", Host, "sftp-" + id + "-moved.txt", local, "true", "", "", ""), ftpAccounts).Status);
            // These two deletes remove the only remote files the test leaves.
            Ok(methods.deleteSFTP(Action("Delete file with SFTP", Host, remote, "", "", "", "", ""), ftpAccounts));
            Ok(methods.deleteSFTP(Action("Delete file with SFTP", Host, "sftp-" + id + "-sent.txt", "", "", "", "", ""), ftpAccounts));
        }

        [Fact]
        public void WrongPasswordsFail()
        {
            string file = LocalFile("pw.txt", "pw");
            // Same servers and hosts as ftpAccounts, but with a wrong password for each connection
            // type.
            List<FTPConnection> wrong = new List<FTPConnection>
            {
                new FTPConnection { Type = "FTP", Host = ftpHost, Username = User, Pwd = utils.Protect("wrong"), SSL = "False" },
                new FTPConnection { Type = "SFTP", Host = Host, Port = SftpPort, Username = User, Pwd = utils.Protect("wrong") },
            };

            Assert.Equal("Error", methods.ftpUpload(Action("Upload file with FTP", ftpHost, file, "calvarex-tests/" + id, "true", "", ""), wrong).Status);
            Assert.Equal("Error", methods.uploadSFTP(Action("Upload file with SFTP", Host, file, "pw-" + id + ".txt", "true", "", "", ""), wrong).Status);
            // Reading mail with a wrong-password account must also fail, not return an empty
            // result.
            Assert.Equal("Error", methods.saveEmailAttchments(Action("Save emails to drive", MailUser, local, id, "", "", "5", "minutes", "True", "", ""),
                new List<EmailAccount> { MailAccount("wrong") }).Status);
            // No connection in ftpAccounts has the host "no-such-host", so the action fails even
            // with valid accounts.
            Assert.Equal("Error", methods.ftpDownload(Action("Download file with FTP", "no-such-host", "a.txt", local, "true", "", ""), ftpAccounts).Status);
        }

        [Fact]
        public void SendAndSaveEmails()
        {
            string attachment = LocalFile("report-" + id + ".csv", "a;b\n1;2");

            Ok(methods.sendEmail(Action("Send email with plain text", MailUser, MailUser, "", "", "Plain " + id, "Hello", "", "True", "", ""),
                emailAccounts, new List<TaskConfig>(), new List<CalvaRex.ODBCConnection>()));
            // The attachment's name contains id, so the later attachment save can check it by
            // name.
            Ok(Send("Attached " + id, "§File¢" + attachment));

            string emails = Path.Combine(local, "emails");
            // Both mails carry id in their subject. Getting exactly "Files saved: 2" shows that
            // only these two are matched and no mail from other runs.
            MethodResult saved = methods.saveEmailAttchments(Action("Save emails to drive", MailUser, emails, id, "", "", "5", "minutes", "True", "", ""), emailAccounts);
            Ok(saved);
            Assert.Equal("Files saved: 2", saved.ErrorMessage);
            // The mails are saved as .eml files, and the raw headers are searched for the plain
            // mail's subject.
            Assert.Contains(Directory.GetFiles(emails, "*.eml"), x => File.ReadAllText(x).Contains("Subject: Plain " + id));

            string files = Path.Combine(local, "attachments");
            // Filters on subject, sender and the .csv extension, and the final flag is False,
            // unlike the full-mail save above. The attachment is saved under its original file
            // name.
            Ok(methods.saveEmailAttchments(Action("Save email attachments to drive", MailUser, files, "Attached " + id, MailUser, ".csv", "5", "minutes", "False", "", ""), emailAccounts));
            Assert.Equal("a;b\n1;2", File.ReadAllText(Path.Combine(files, "report-" + id + ".csv")));
        }

        [Fact]
        public void StatusTableAndEmbeddedImageInTheBody()
        {
            // The content is not a real JPEG. Only the image reference in the body is checked, so
            // any bytes will do.
            string logo = LocalFile("logo.jpg", "jpeg");
            // The three tasks cover two NextRun texts that must appear as written and one LastRun
            // that includes seconds.
            List<TaskConfig> tasks = new List<TaskConfig>
            {
                new TaskConfig { ID = 1, Name = "Sender", Status = "Active", StatusMessage = "-", LastRun = "-", NextRun = "In execution" },
                new TaskConfig { ID = 2, Name = "Later", Status = "Active", StatusMessage = "-", LastRun = "-", NextRun = "Scheduling starts on 2099" },
                new TaskConfig { ID = 3, Name = "Afternoon", Status = "Active", StatusMessage = "-", LastRun = "2024-05-06 15:30:00", NextRun = "-" },
            };

            // Sends the table of the given tasks, which is why a task list is passed here and not
            // to the other sends.
            Ok(methods.sendEmail(Action("Send email with status of active tasks", MailUser, MailUser, "", "", "Status " + id, "", "", "true", "", ""),
                emailAccounts, tasks, new List<CalvaRex.ODBCConnection>()));
            // A file ahead of the image must not move the image to another placeholder.
            Ok(methods.sendEmail(Action("Send email with files, images or database data", MailUser, MailUser, "", "", "Logo " + id,
                "Logo {logo} for NASA", "§File¢" + logo + "§Image¢" + logo + "¢{logo}", "True", "", ""),
                emailAccounts, new List<TaskConfig>(), new List<CalvaRex.ODBCConnection>()));

            string emails = Path.Combine(local, "emails");
            // Saves both mails by id so their bodies can be searched.
            Ok(methods.saveEmailAttchments(Action("Save emails to drive", MailUser, emails, id, "", "", "5", "minutes", "True", "", ""), emailAccounts));
            // The bodies are quoted-printable: soft line breaks and "=3D" for "=".
            string[] bodies = Directory.GetFiles(emails, "*.eml").Select(x => System.Text.RegularExpressions.Regex.Replace(File.ReadAllText(x), "=\r?\n", "").Replace("=3D", "=")).ToArray();
            // Table cells are rendered as >text<, so the NextRun texts must appear unchanged.
            Assert.Contains(bodies, x => x.Contains(">In execution<") && x.Contains(">Scheduling starts on 2099<"));
            // The seconds of LastRun are dropped in the table, leaving only hours and minutes.
            Assert.Contains(bodies, x => x.Contains(">2024-05-06 15:30<"));
            // The placeholder becomes cid:img2 because the image is the second item in the
            // attachment string, after the file.
            Assert.Contains(bodies, x => x.Contains("Logo <img src='cid:img2'/> for NASA"));
        }

        [Fact]
        public void EmailTriggerFiresOnMatchingMail()
        {
            // Taken before any mail is sent and passed to every call as the scheduler start.
            DateTime schedulerStart = DateTime.Now;
            TriggerLibrary triggers = new TriggerLibrary();
            Trigger trigger = new Trigger
            {
                Type = "Email received",
                Parameters = new ObservableCollection<string> { MailUser, DateTime.Today.ToShortDateString(), "Invoice " + id, MailUser, "", "0", "", "", "" }
            };

            Ok(Send("Newsletter " + id, ""));
            // A mail that does not match leaves the trigger unfired, and the test reads year 9999
            // as that result.
            Assert.Equal(9999, triggers.triggerEmail(trigger, schedulerStart, emailAccounts).Year);
            Ok(Send("Invoice " + id, ""));
            // Once the matching mail arrives, a real time is returned and Status stays empty.
            Assert.NotEqual(9999, triggers.triggerEmail(trigger, schedulerStart, emailAccounts).Year);
            Assert.Equal("", trigger.Status);

            // The parameters are copied rather than shared, so the login failure below sets a
            // Status on this trigger only.
            Trigger wrong = new Trigger { Type = "Email received", Parameters = new ObservableCollection<string>(trigger.Parameters) };
            // A login failure returns year 9998 rather than 9999, so the caller can tell an error
            // from "no matching mail".
            Assert.Equal(9998, triggers.triggerEmail(wrong, schedulerStart, new List<EmailAccount> { MailAccount("wrong") }).Year);
            Assert.False(string.IsNullOrEmpty(wrong.Status));
        }
    }
}
