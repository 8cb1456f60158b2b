/*
 * Task methods that move single files or folders over FTP and SFTP and save e-mails or their
 * attachments to a folder. Each reads its settings from currentTaskMethod.Parameters. Each returns
 * a MethodResult with Status "Active" and code "0", or, from a catch of any exception, "Error",
 * "1" and the message. The file methods open connections through connectFTP or connectSFTP, which
 * look up a saved account by host. Their finally blocks dispose the clients and delete any local
 * working copy. The e-mail method reads either the local Outlook inbox or an IMAP inbox, calling
 * connectIMAP and then searchInbox on one client.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using FluentFTP;
using Renci.SshNet;
using MimeKit;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MailKit.Security;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace tasker
{
    public partial class MethodLibary
    {
        #region FTP

        /// <summary>
        /// Downloads one file from an FTP server. Parameters: [0] host of a saved FTP connection,
        /// [1] remote file, [2] local file or folder, [3] overwrite ("false" keeps an existing file).
        /// </summary>
        public MethodResult ftpDownload(Method currentTaskMethod, List<FTPConnection> userFTPAccounts)
        {
            MethodResult result = new MethodResult();
            FtpClient client = null;

            try
            {
                string source = utils.parseFormula(currentTaskMethod.Parameters[1]);
                string target = utils.parseFormula(currentTaskMethod.Parameters[2]);
                // Any value other than "false", in any casing and including an empty string, means
                // overwrite.
                bool overwrite = currentTaskMethod.Parameters[3].ToLower() != "false";

                // connectFTP throws when the host has no saved account or the login fails, and
                // this method's catch turns that into an error result.
                client = connectFTP(currentTaskMethod.Parameters[0], userFTPAccounts);
                if (!client.FileExists(source))
                {
                    throw new Exception("Remote file not found: " + source);
                }

                // As in fileTransfer, a target without an extension is a folder and keeps the
                // remote file name.
                if (!Path.HasExtension(target))
                {
                    // The remote name is the part after the last '/'. For example, target "C:\in"
                    // and source "/out/a.csv" give "C:\in\a.csv".
                    target = Path.Combine(target, remoteFileName(source));
                }
                // A skip is reported only through ErrorMessage while Status stays "Active", so
                // callers do not see it as a failure.
                if (!overwrite && File.Exists(target))
                {
                    result.ErrorMessage = "File exists, not overwritten";
                }
                else
                {
                    // Overwrite is passed unconditionally because the existing-file case has
                    // already been decided above.
                    client.DownloadFile(target, source, FtpLocalExists.Overwrite);
                    result.ErrorMessage = "-";
                }

                client.Disconnect();
                result.Status = "Active";
                result.ErrorCode = "0";
            }
            catch (Exception exp)
            {
                result.Status = "Error";
                result.ErrorCode = "1";
                result.ErrorMessage = exp.Message;
            }
            finally
            {
                // Dispose runs after exceptions as well, so a connection whose Disconnect was
                // never reached is still closed.
                if (client != null)
                {
                    client.Dispose();
                }
            }

            return result;
        }

        /// <summary>
        /// Uploads one file to an FTP server. Parameters: [0] host, [1] local file, [2] remote file
        /// or folder, [3] overwrite. Missing remote folders are created.
        /// </summary>
        public MethodResult ftpUpload(Method currentTaskMethod, List<FTPConnection> userFTPAccounts)
        {
            MethodResult result = new MethodResult();
            FtpClient client = null;

            try
            {
                string source = utils.parseFormula(currentTaskMethod.Parameters[1]);
                string target = utils.parseFormula(currentTaskMethod.Parameters[2]);
                bool overwrite = currentTaskMethod.Parameters[3].ToLower() != "false";

                // The local file is checked before connecting, so a missing source costs no server
                // connection.
                if (!File.Exists(source))
                {
                    throw new FileNotFoundException("File not found: " + source);
                }
                if (!Path.HasExtension(target))
                {
                    // Remote paths are joined with '/'. For example, target "/in/" and source
                    // "data\a.csv" give "/in/a.csv".
                    target = target.TrimEnd('/') + "/" + Path.GetFileName(source);
                }

                client = connectFTP(currentTaskMethod.Parameters[0], userFTPAccounts);
                // The last argument lets FluentFTP create missing remote folders. In Skip mode an
                // existing remote file returns Skipped rather than throwing.
                FtpStatus status = client.UploadFile(source, target, overwrite ? FtpRemoteExists.Overwrite : FtpRemoteExists.Skip, true);
                if (status == FtpStatus.Failed)
                {
                    throw new Exception("Upload failed: " + target);
                }
                client.Disconnect();

                result.Status = "Active";
                result.ErrorCode = "0";
                // Skipped gives the same "not overwritten" message as the download case, with
                // Status still "Active".
                result.ErrorMessage = status == FtpStatus.Skipped ? "File exists, not overwritten" : "-";
            }
            catch (Exception exp)
            {
                result.Status = "Error";
                result.ErrorCode = "1";
                result.ErrorMessage = exp.Message;
            }
            finally
            {
                if (client != null)
                {
                    client.Dispose();
                }
            }

            return result;
        }

        /// <summary>
        /// Deletes one file on an FTP server. Parameters: [0] host, [1] remote file.
        /// </summary>
        public MethodResult ftpDelete(Method currentTaskMethod, List<FTPConnection> userFTPAccounts)
        {
            MethodResult result = new MethodResult();
            FtpClient client = null;

            try
            {
                string source = utils.parseFormula(currentTaskMethod.Parameters[1]);

                // The existence check comes first so a missing file gives a clear message instead
                // of the server's reply to DELETE.
                client = connectFTP(currentTaskMethod.Parameters[0], userFTPAccounts);
                if (!client.FileExists(source))
                {
                    throw new Exception("Remote file not found: " + source);
                }
                client.DeleteFile(source);
                client.Disconnect();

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
            finally
            {
                if (client != null)
                {
                    client.Dispose();
                }
            }

            return result;
        }

        /// <summary>
        /// Copies or moves one file from one FTP server to another through a local working folder.
        /// Parameters: [0] source host, [1] source file, [2] target host, [3] target file or
        /// folder, [4] move ("true" deletes the source afterwards), [5] overwrite, [6] local
        /// working folder.
        /// </summary>
        public MethodResult ftpTransfer(Method currentTaskMethod, List<FTPConnection> userFTPAccounts)
        {
            MethodResult result = new MethodResult();
            FtpClient sourceClient = null;
            FtpClient targetClient = null;
            // The path stays empty until a working copy is created, and the finally block deletes
            // only a non-empty path.
            string localFile = "";

            try
            {
                string source = utils.parseFormula(currentTaskMethod.Parameters[1]);
                string target = utils.parseFormula(currentTaskMethod.Parameters[3]);
                // Move happens only for "true", while overwrite holds unless the value is "false".
                // An empty fifth parameter therefore copies and overwrites.
                bool move = currentTaskMethod.Parameters[4].ToLower() == "true";
                bool overwrite = currentTaskMethod.Parameters[5].ToLower() != "false";
                string workFolder = utils.parseFormula(currentTaskMethod.Parameters[6]);
                if (workFolder == "")
                {
                    // An empty working folder falls back to the user's temporary folder.
                    workFolder = Path.GetTempPath();
                }
                if (!Path.HasExtension(target))
                {
                    target = target.TrimEnd('/') + "/" + remoteFileName(source);
                }

                sourceClient = connectFTP(currentTaskMethod.Parameters[0], userFTPAccounts);
                // The source file is checked before the second connection is opened, so a missing
                // file does not log in to the target server.
                if (!sourceClient.FileExists(source))
                {
                    throw new Exception("Remote file not found: " + source);
                }
                targetClient = connectFTP(currentTaskMethod.Parameters[2], userFTPAccounts);

                string message = "-";
                // Existence on the target is tested before any download, so a skip transfers no
                // data and leaves localFile empty.
                if (!overwrite && targetClient.FileExists(target))
                {
                    message = "File exists, not overwritten";
                }
                else
                {
                    Directory.CreateDirectory(workFolder);
                    // The GUID prefix gives each call its own working file. For example, a.csv
                    // becomes "<guid>_a.csv", so runs with the same source name never share a
                    // local copy.
                    localFile = Path.Combine(workFolder, Guid.NewGuid().ToString() + "_" + remoteFileName(source));
                    sourceClient.DownloadFile(localFile, source, FtpLocalExists.Overwrite);
                    // Overwrite is safe to pass here because the skip case was handled above, and
                    // missing remote folders are created.
                    if (targetClient.UploadFile(localFile, target, FtpRemoteExists.Overwrite, true) == FtpStatus.Failed)
                    {
                        throw new Exception("Upload failed: " + target);
                    }
                    // The source is deleted only after the upload returned without Failed, so a
                    // failed transfer keeps the original.
                    if (move)
                    {
                        sourceClient.DeleteFile(source);
                    }
                }
                sourceClient.Disconnect();
                targetClient.Disconnect();

                result.Status = "Active";
                result.ErrorCode = "0";
                result.ErrorMessage = message;
            }
            catch (Exception exp)
            {
                result.Status = "Error";
                result.ErrorCode = "1";
                result.ErrorMessage = exp.Message;
            }
            finally
            {
                if (sourceClient != null)
                {
                    sourceClient.Dispose();
                }
                if (targetClient != null)
                {
                    targetClient.Dispose();
                }
                // The working copy is removed on success and on failure, once both clients are
                // disposed.
                if (localFile != "" && File.Exists(localFile))
                {
                    File.Delete(localFile);
                }
            }

            return result;
        }

        /// <summary>
        /// Downloads a remote folder with its subfolders. Parameters: [0] host, [1] remote folder,
        /// [2] local folder, [3] overwrite. Local files that are not on the server are kept.
        /// </summary>
        public MethodResult ftpFolderDownload(Method currentTaskMethod, List<FTPConnection> userFTPAccounts)
        {
            MethodResult result = new MethodResult();
            FtpClient client = null;

            try
            {
                string source = utils.parseFormula(currentTaskMethod.Parameters[1]);
                string target = utils.parseFormula(currentTaskMethod.Parameters[2]);
                bool overwrite = currentTaskMethod.Parameters[3].ToLower() != "false";

                client = connectFTP(currentTaskMethod.Parameters[0], userFTPAccounts);
                // FluentFTP places the files by cutting the remote folder off their full paths,
                // so a path relative to the login folder is made absolute first.
                if (!source.StartsWith("/"))
                {
                    // A relative path is joined to the login folder. For example, working folder
                    // "/home/u/" and source "data" give "/home/u/data".
                    source = client.GetWorkingDirectory().TrimEnd('/') + "/" + source;
                }
                if (!client.DirectoryExists(source))
                {
                    throw new Exception("Remote folder not found: " + source);
                }
                // Update mode only adds or replaces files, and the overwrite flag chooses whether
                // existing local files are replaced or skipped.
                List<FtpResult> results = client.DownloadDirectory(target, source, FtpFolderSyncMode.Update,
                    overwrite ? FtpLocalExists.Overwrite : FtpLocalExists.Skip);
                // The results list is already in memory, so the connection is closed before it is
                // examined.
                client.Disconnect();

                // Only the first failure is named, and any failure turns the whole call into an
                // error even though other files may already have been written.
                FtpResult failed = results.FirstOrDefault(x => x.IsFailed);
                if (failed != null)
                {
                    throw new Exception("Download failed: " + failed.RemotePath);
                }

                result.Status = "Active";
                result.ErrorCode = "0";
                // The count includes only successful file entries, not folder entries.
                result.ErrorMessage = "Files downloaded: " + results.Count(x => x.IsSuccess && x.Type == FtpFileSystemObjectType.File);
            }
            catch (Exception exp)
            {
                result.Status = "Error";
                result.ErrorCode = "1";
                result.ErrorMessage = exp.Message;
            }
            finally
            {
                if (client != null)
                {
                    client.Dispose();
                }
            }

            return result;
        }

        /// <summary>
        /// Uploads a local folder with its subfolders. Parameters: [0] host, [1] local folder,
        /// [2] remote folder, [3] overwrite. Remote files that are not in the local folder are
        /// kept.
        /// </summary>
        public MethodResult ftpFolderUpload(Method currentTaskMethod, List<FTPConnection> userFTPAccounts)
        {
            MethodResult result = new MethodResult();
            FtpClient client = null;

            try
            {
                string source = utils.parseFormula(currentTaskMethod.Parameters[1]);
                string target = utils.parseFormula(currentTaskMethod.Parameters[2]);
                bool overwrite = currentTaskMethod.Parameters[3].ToLower() != "false";

                // The local folder is checked before connecting, so a wrong path opens no
                // connection.
                if (!Directory.Exists(source))
                {
                    throw new DirectoryNotFoundException("Folder not found: " + source);
                }

                client = connectFTP(currentTaskMethod.Parameters[0], userFTPAccounts);
                // Update mode adds or replaces remote files and never removes any, as the summary
                // describes.
                List<FtpResult> results = client.UploadDirectory(source, target, FtpFolderSyncMode.Update,
                    overwrite ? FtpRemoteExists.Overwrite : FtpRemoteExists.Skip);
                client.Disconnect();

                FtpResult failed = results.FirstOrDefault(x => x.IsFailed);
                if (failed != null)
                {
                    // For uploads the local path identifies the failed file.
                    throw new Exception("Upload failed: " + failed.LocalPath);
                }

                result.Status = "Active";
                result.ErrorCode = "0";
                result.ErrorMessage = "Files uploaded: " + results.Count(x => x.IsSuccess && x.Type == FtpFileSystemObjectType.File);
            }
            catch (Exception exp)
            {
                result.Status = "Error";
                result.ErrorCode = "1";
                result.ErrorMessage = exp.Message;
            }
            finally
            {
                if (client != null)
                {
                    client.Dispose();
                }
            }

            return result;
        }

        /// <summary>
        /// Opens a connection to the saved FTP account whose host is given. The stored host may
        /// carry "ftp://", a path and ":port"; SSL "True" uses explicit FTPS.
        /// </summary>
        private FtpClient connectFTP(string host, List<FTPConnection> userFTPAccounts)
        {
            // Looks up an account of type "FTP" only. The check below treats a null Host as no
            // match.
            FTPConnection ftpAccount = utils.getFTPConnection("FTP", host, userFTPAccounts);
            if (ftpAccount.Host == null)
            {
                throw new Exception("FTP connection not found: " + host);
            }

            string address = ftpAccount.Host;
            if (address.ToLower().StartsWith("ftp://"))
            {
                address = address.Substring(6);
            }
            // Anything from the first '/' on, such as a folder path, is dropped.
            if (address.Contains("/"))
            {
                address = address.Substring(0, address.IndexOf('/'));
            }
            int port = 21;
            if (!string.IsNullOrEmpty(ftpAccount.Port))
            {
                // Int32.Parse throws on a non-numeric port, which ends in the caller's catch.
                port = Int32.Parse(ftpAccount.Port);
            }
            if (address.Contains(":"))
            {
                port = Int32.Parse(address.Substring(address.IndexOf(':') + 1));
                address = address.Substring(0, address.IndexOf(':'));
            }

            FtpClient client = new FtpClient(address);
            client.Port = port;
            // An empty user name logs in anonymously (FluentFTP's default credentials).
            if (!string.IsNullOrEmpty(ftpAccount.Username))
            {
                // With a user name but no stored password, an empty password is sent and Unprotect
                // is not called.
                string pwd = "";
                if (!string.IsNullOrEmpty(ftpAccount.Pwd))
                {
                    pwd = utils.Unprotect(ftpAccount.Pwd);
                }
                client.Credentials = new System.Net.NetworkCredential(ftpAccount.Username, pwd);
            }
            // SSL is compared ignoring case. Any other value leaves the client's encryption mode
            // unchanged.
            if (ftpAccount.SSL != null && ftpAccount.SSL.ToLower() == "true")
            {
                client.EncryptionMode = FtpEncryptionMode.Explicit;
            }
            // The connection is made here, so callers receive a logged-in client and handle
            // connection errors in their own try.
            client.Connect();
            return client;
        }

        private string remoteFileName(string remotePath)
        {
            // LastIndexOf returns -1 when there is no '/', so the whole path is returned. For
            // example, "/out/a.csv" gives "a.csv" and "a.csv" stays "a.csv".
            return remotePath.Substring(remotePath.LastIndexOf('/') + 1);
        }

        #endregion

        #region SFTP

        /// <summary>
        /// Downloads one file over SFTP. Parameters: [0] host of a saved SFTP connection, [1]
        /// remote file, [2] local file or folder, [3] overwrite.
        /// </summary>
        public MethodResult downloadSFTP(Method currentTaskMethod, List<FTPConnection> userFTPAccounts)
        {
            MethodResult result = new MethodResult();
            SftpClient client = null;

            try
            {
                string source = utils.parseFormula(currentTaskMethod.Parameters[1]);
                string target = utils.parseFormula(currentTaskMethod.Parameters[2]);
                bool overwrite = currentTaskMethod.Parameters[3].ToLower() != "false";

                // connectSFTP throws for an unknown host or a failed login, so the catch reports
                // it.
                client = connectSFTP(currentTaskMethod.Parameters[0], userFTPAccounts);
                if (!client.Exists(source))
                {
                    throw new Exception("Remote file not found: " + source);
                }
                if (!Path.HasExtension(target))
                {
                    // As in ftpDownload, a target without an extension is treated as a folder and
                    // keeps the remote name.
                    target = Path.Combine(target, remoteFileName(source));
                }

                // This default is set before the branch so that a successful download reports "-".
                result.ErrorMessage = "-";
                if (!overwrite && File.Exists(target))
                {
                    result.ErrorMessage = "File exists, not overwritten";
                }
                else
                {
                    // GetFullPath makes a bare file name resolve against the current directory, so
                    // GetDirectoryName always has a folder to create.
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(target)));
                    // File.Create truncates an existing file, which gives the overwrite behaviour.
                    // The using block closes the file even if the download throws.
                    using (FileStream fs = File.Create(target))
                    {
                        client.DownloadFile(source, fs);
                    }
                }
                client.Disconnect();

                result.Status = "Active";
                result.ErrorCode = "0";
            }
            catch (Exception exp)
            {
                result.Status = "Error";
                result.ErrorCode = "1";
                result.ErrorMessage = exp.Message;
            }
            finally
            {
                if (client != null)
                {
                    client.Dispose();
                }
            }

            return result;
        }

        /// <summary>
        /// Uploads one file over SFTP. Parameters: [0] host, [1] local file, [2] remote file or
        /// folder, [3] overwrite.
        /// </summary>
        public MethodResult uploadSFTP(Method currentTaskMethod, List<FTPConnection> userFTPAccounts)
        {
            MethodResult result = new MethodResult();
            SftpClient client = null;

            try
            {
                string source = utils.parseFormula(currentTaskMethod.Parameters[1]);
                string target = utils.parseFormula(currentTaskMethod.Parameters[2]);
                bool overwrite = currentTaskMethod.Parameters[3].ToLower() != "false";

                if (!File.Exists(source))
                {
                    throw new FileNotFoundException("File not found: " + source);
                }
                if (!Path.HasExtension(target))
                {
                    target = target.TrimEnd('/') + "/" + Path.GetFileName(source);
                }

                client = connectSFTP(currentTaskMethod.Parameters[0], userFTPAccounts);
                result.ErrorMessage = "-";
                // The existence test needs the connection, so here it runs after connecting,
                // unlike the local check above.
                if (!overwrite && client.Exists(target))
                {
                    result.ErrorMessage = "File exists, not overwritten";
                }
                else
                {
                    using (FileStream fs = File.OpenRead(source))
                    {
                        // The third argument allows the server file to be replaced.
                        client.UploadFile(fs, target, true);
                    }
                }
                client.Disconnect();

                result.Status = "Active";
                result.ErrorCode = "0";
            }
            catch (Exception exp)
            {
                result.Status = "Error";
                result.ErrorCode = "1";
                result.ErrorMessage = exp.Message;
            }
            finally
            {
                if (client != null)
                {
                    client.Dispose();
                }
            }

            return result;
        }

        /// <summary>
        /// Deletes one file over SFTP. Parameters: [0] host, [1] remote file.
        /// </summary>
        public MethodResult deleteSFTP(Method currentTaskMethod, List<FTPConnection> userFTPAccounts)
        {
            MethodResult result = new MethodResult();
            SftpClient client = null;

            try
            {
                string source = utils.parseFormula(currentTaskMethod.Parameters[1]);

                client = connectSFTP(currentTaskMethod.Parameters[0], userFTPAccounts);
                if (!client.Exists(source))
                {
                    throw new Exception("Remote file not found: " + source);
                }
                client.DeleteFile(source);
                client.Disconnect();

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
            finally
            {
                if (client != null)
                {
                    client.Dispose();
                }
            }

            return result;
        }

        /// <summary>
        /// Copies or moves one file from one SFTP server to another through a local working
        /// folder. Parameters as in ftpTransfer: [0] source host, [1] source file, [2] target host,
        /// [3] target file or folder, [4] move, [5] overwrite, [6] local working folder.
        /// </summary>
        public MethodResult transferSFTP(Method currentTaskMethod, List<FTPConnection> userFTPAccounts)
        {
            MethodResult result = new MethodResult();
            SftpClient sourceClient = null;
            SftpClient targetClient = null;
            string localFile = "";

            try
            {
                string source = utils.parseFormula(currentTaskMethod.Parameters[1]);
                string target = utils.parseFormula(currentTaskMethod.Parameters[3]);
                // Move and overwrite follow the same "true"/"false" rules as in ftpTransfer.
                bool move = currentTaskMethod.Parameters[4].ToLower() == "true";
                bool overwrite = currentTaskMethod.Parameters[5].ToLower() != "false";
                string workFolder = utils.parseFormula(currentTaskMethod.Parameters[6]);
                if (workFolder == "")
                {
                    workFolder = Path.GetTempPath();
                }
                if (!Path.HasExtension(target))
                {
                    target = target.TrimEnd('/') + "/" + remoteFileName(source);
                }

                sourceClient = connectSFTP(currentTaskMethod.Parameters[0], userFTPAccounts);
                if (!sourceClient.Exists(source))
                {
                    throw new Exception("Remote file not found: " + source);
                }
                // The target server is connected only after the source file is known to exist.
                targetClient = connectSFTP(currentTaskMethod.Parameters[2], userFTPAccounts);

                string message = "-";
                // The skip decision is made before downloading, so localFile stays empty when
                // nothing is transferred.
                if (!overwrite && targetClient.Exists(target))
                {
                    message = "File exists, not overwritten";
                }
                else
                {
                    Directory.CreateDirectory(workFolder);
                    localFile = Path.Combine(workFolder, Guid.NewGuid().ToString() + "_" + remoteFileName(source));
                    // The first using block closes the written file before it is reopened for
                    // reading, so the upload sees the complete download.
                    using (FileStream fs = File.Create(localFile))
                    {
                        sourceClient.DownloadFile(source, fs);
                    }
                    using (FileStream fs = File.OpenRead(localFile))
                    {
                        targetClient.UploadFile(fs, target, true);
                    }
                    // The source is deleted only after both streams completed without an
                    // exception.
                    if (move)
                    {
                        sourceClient.DeleteFile(source);
                    }
                }
                sourceClient.Disconnect();
                targetClient.Disconnect();

                result.Status = "Active";
                result.ErrorCode = "0";
                result.ErrorMessage = message;
            }
            catch (Exception exp)
            {
                result.Status = "Error";
                result.ErrorCode = "1";
                result.ErrorMessage = exp.Message;
            }
            finally
            {
                if (sourceClient != null)
                {
                    sourceClient.Dispose();
                }
                if (targetClient != null)
                {
                    targetClient.Dispose();
                }
                // The working copy is deleted whether or not the transfer succeeded.
                if (localFile != "" && File.Exists(localFile))
                {
                    File.Delete(localFile);
                }
            }

            return result;
        }

        /// <summary>
        /// Copies or moves a file within one SFTP server. Parameters: [0] host, [1] remote source
        /// file, [2] remote target file or folder, [3] overwrite, [4] move ("true" renames the file,
        /// otherwise it is copied).
        /// </summary>
        public MethodResult copyMoveSFTP(Method currentTaskMethod, List<FTPConnection> userFTPAccounts)
        {
            MethodResult result = new MethodResult();
            SftpClient client = null;

            try
            {
                string source = utils.parseFormula(currentTaskMethod.Parameters[1]);
                string target = utils.parseFormula(currentTaskMethod.Parameters[2]);
                bool overwrite = currentTaskMethod.Parameters[3].ToLower() != "false";
                // Move happens only for "true"; anything else copies.
                bool move = currentTaskMethod.Parameters[4].ToLower() == "true";
                if (!Path.HasExtension(target))
                {
                    target = target.TrimEnd('/') + "/" + remoteFileName(source);
                }

                client = connectSFTP(currentTaskMethod.Parameters[0], userFTPAccounts);
                if (!client.Exists(source))
                {
                    throw new Exception("Remote file not found: " + source);
                }

                result.ErrorMessage = "-";
                // Skipping takes precedence over moving or copying when the target exists and
                // overwrite is off.
                if (client.Exists(target) && !overwrite)
                {
                    result.ErrorMessage = "File exists, not overwritten";
                }
                else if (move)
                {
                    // SFTP rename fails on an existing target, so it is removed first.
                    if (client.Exists(target))
                    {
                        client.DeleteFile(target);
                    }
                    // After the rename the source path no longer exists.
                    client.RenameFile(source, target);
                }
                else
                {
                    // SFTP has no server-side copy: the file passes through memory.
                    using (MemoryStream ms = new MemoryStream())
                    {
                        client.DownloadFile(source, ms);
                        // The stream is rewound after the download; otherwise the upload would
                        // start at the end and send nothing.
                        ms.Position = 0;
                        // The whole file is held in memory between the download and the upload.
                        client.UploadFile(ms, target, true);
                    }
                }
                client.Disconnect();

                result.Status = "Active";
                result.ErrorCode = "0";
            }
            catch (Exception exp)
            {
                result.Status = "Error";
                result.ErrorCode = "1";
                result.ErrorMessage = exp.Message;
            }
            finally
            {
                if (client != null)
                {
                    client.Dispose();
                }
            }

            return result;
        }

        /// <summary>
        /// Opens a connection to the saved SFTP account whose host is given; an empty port means 22.
        /// </summary>
        private SftpClient connectSFTP(string host, List<FTPConnection> userFTPAccounts)
        {
            // Looks up an account of type "SFTP" only, and a null Host means there is no match.
            FTPConnection sftpAccount = utils.getFTPConnection("SFTP", host, userFTPAccounts);
            if (sftpAccount.Host == null)
            {
                throw new Exception("SFTP connection not found: " + host);
            }

            int port = 22;
            if (!string.IsNullOrEmpty(sftpAccount.Port))
            {
                port = Int32.Parse(sftpAccount.Port);
            }
            string pwd = "";
            if (!string.IsNullOrEmpty(sftpAccount.Pwd))
            {
                pwd = utils.Unprotect(sftpAccount.Pwd);
            }

            // The stored host is used as written, without the prefix, path or ":port" handling of
            // connectFTP.
            SftpClient client = new SftpClient(sftpAccount.Host, port, sftpAccount.Username, pwd);
            client.Connect();
            return client;
        }

        #endregion

        #region Emails

        /// <summary>
        /// Saves e-mails (as .eml, .msg for Outlook) or their attachments received in the last
        /// period into a folder. Parameters: [0] account user name, [1] target folder, [2] subject
        /// contains, [3] sender contains, [4] attachment file name contains, [5] period length,
        /// [6] period unit (minutes, hours or days), [7] "True" saves whole e-mails, otherwise
        /// attachments. Empty filters match everything.
        /// </summary>
        public MethodResult saveEmailAttchments(Method currentTaskMethod, List<EmailAccount> userEmailAccounts)
        {
            MethodResult result = new MethodResult();

            try
            {
                // The account name is used as written, while the other text parameters go through
                // utils.parseFormula.
                string account = currentTaskMethod.Parameters[0];
                string folder = utils.parseFormula(currentTaskMethod.Parameters[1]);
                string subject = utils.parseFormula(currentTaskMethod.Parameters[2]);
                string sender = utils.parseFormula(currentTaskMethod.Parameters[3]);
                // The attachment filter is lower-cased once here, while the other filters are
                // lower-cased where they are compared.
                string attachmentName = utils.parseFormula(currentTaskMethod.Parameters[4]).ToLower();
                // Double.Parse uses the current culture, and a non-numeric period throws before
                // anything is read.
                double period = Double.Parse(currentTaskMethod.Parameters[5]);
                string unit = currentTaskMethod.Parameters[6].ToLower();
                bool saveEmails = currentTaskMethod.Parameters[7].ToLower() == "true";

                // Minutes is the fallback for any unit other than "hours" or "days". For example,
                // period 2 with unit "hours" sets since to two hours before now.
                DateTime since = DateTime.Now.AddMinutes(-period);
                if (unit == "hours")
                {
                    since = DateTime.Now.AddHours(-period);
                }
                else if (unit == "days")
                {
                    since = DateTime.Now.AddDays(-period);
                }

                // The target folder is created up front, so every save below has a place to write.
                Directory.CreateDirectory(folder);
                int saved = 0;

                EmailAccount emailAccount = utils.getEmailAccount(account, userEmailAccounts);
                // The Outlook branch reads the default inbox of the local Outlook profile. The
                // account only decides which branch runs.
                if (emailAccount.Server == "Outlook")
                {
                    Outlook.Application application = new Outlook.Application();
                    Outlook.NameSpace outlookNamespace = application.GetNamespace("MAPI");
                    Outlook.MAPIFolder inbox = outlookNamespace.GetDefaultFolder(Outlook.OlDefaultFolders.olFolderInbox);
                    // Format "g" has no seconds, so the restriction can let in mail from earlier
                    // in the same minute. The loop compares ReceivedTime with since again.
                    Outlook.Items items = inbox.Items.Restrict("[ReceivedTime] >= '" + since.ToString("g") + "'");
                    foreach (object item in items)
                    {
                        Outlook.MailItem mail = item as Outlook.MailItem;
                        // Non-mail items are skipped. Subject and sender are substring tests that
                        // ignore case, and an empty filter matches everything.
                        if (mail == null || mail.ReceivedTime < since
                            || !mail.Subject.ToLower().Contains(subject.ToLower())
                            || !mail.SenderEmailAddress.ToLower().Contains(sender.ToLower()))
                        {
                            continue;
                        }
                        if (saveEmails)
                        {
                            mail.SaveAs(Path.Combine(folder, emailFileName(mail.ReceivedTime, mail.Subject) + ".msg"), Outlook.OlSaveAsType.olMSG);
                            saved++;
                        }
                        else
                        {
                            // Outlook numbers attachments from 1.
                            for (int i = 1; i <= mail.Attachments.Count; i++)
                            {
                                Outlook.Attachment attachment = mail.Attachments[i];
                                if (attachment.FileName.ToLower().Contains(attachmentName))
                                {
                                    attachment.SaveAsFile(Path.Combine(folder, attachment.FileName));
                                    saved++;
                                }
                            }
                        }
                    }
                }
                else
                {
                    // The using block disposes the client even when a message or file operation
                    // throws.
                    using (ImapClient client = connectIMAP(emailAccount))
                    {
                        // The Inbox is opened read-only, so flags are not changed on the server.
                        client.Inbox.Open(FolderAccess.ReadOnly);
                        // searchInbox has already applied the subject, sender and arrival-time
                        // filters.
                        foreach (IMessageSummary summary in searchInbox(client, since, subject, sender))
                        {
                            // The full message is downloaded for each match, because both
                            // whole-message and attachment saving need its body.
                            MimeMessage message = client.Inbox.GetMessage(summary.UniqueId);
                            if (saveEmails)
                            {
                                // InternalDate.Value is safe here because searchInbox keeps only
                                // summaries that have a value.
                                message.WriteTo(Path.Combine(folder, emailFileName(summary.InternalDate.Value.LocalDateTime, message.Subject) + ".eml"));
                                saved++;
                            }
                            else
                            {
                                // OfType keeps only MimePart attachments, so attached whole
                                // messages are not saved.
                                foreach (MimePart attachment in message.Attachments.OfType<MimePart>())
                                {
                                    // Attachments without a file name are skipped, and the name
                                    // test ignores case.
                                    if (attachment.FileName != null && attachment.FileName.ToLower().Contains(attachmentName))
                                    {
                                        // GetFileName drops any folder part of the attachment's
                                        // name, so the file is always written directly into the
                                        // target folder.
                                        using (FileStream fs = File.Create(Path.Combine(folder, Path.GetFileName(attachment.FileName))))
                                        {
                                            // DecodeTo reverses the transfer encoding, so the
                                            // saved file holds the original bytes.
                                            attachment.Content.DecodeTo(fs);
                                        }
                                        saved++;
                                    }
                                }
                            }
                        }
                        client.Disconnect(true);
                    }
                }

                result.Status = "Active";
                result.ErrorCode = "0";
                // The count covers saved e-mails or saved attachments, depending on parameter [7].
                result.ErrorMessage = "Files saved: " + saved;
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
        /// Logs in to the IMAP server of a Gmail, Hotmail or Custom account: ServerParameters [3]
        /// host, [4] port, [5] "SSL". Gmail and Hotmail accounts without an IMAP host use their
        /// providers' servers.
        /// </summary>
        internal ImapClient connectIMAP(EmailAccount emailAccount)
        {
            string host = "";
            string port = "";
            string ssl = "SSL";
            // Custom settings are read only when there are at least six ServerParameters.
            // Otherwise host and port stay empty and SSL is assumed.
            if (emailAccount.ServerParameters != null && emailAccount.ServerParameters.Count > 5)
            {
                host = emailAccount.ServerParameters[3];
                port = emailAccount.ServerParameters[4];
                ssl = emailAccount.ServerParameters[5];
            }
            // The provider defaults apply only when no host was set, and they always use SSL.
            if (host == "" && emailAccount.Server == "Gmail")
            {
                host = "imap.gmail.com";
                ssl = "SSL";
            }
            else if (host == "" && emailAccount.Server == "Hotmail")
            {
                host = "outlook.office365.com";
                ssl = "SSL";
            }
            // Any other account without a host cannot be reached, so the method throws.
            if (host == "")
            {
                throw new Exception("No IMAP server set for " + emailAccount.Username);
            }
            if (port == "")
            {
                // An empty port follows the SSL setting. For example, "SSL" gives 993 and any
                // other value gives 143.
                port = ssl == "SSL" ? "993" : "143";
            }

            ImapClient client = new ImapClient();
            // With SSL, port 993 is TLS from the start and other ports use STARTTLS.
            client.Connect(host, Int32.Parse(port), ssl == "SSL" ? SecureSocketOptions.Auto : SecureSocketOptions.None);
            // The stored password always goes through utils.Unprotect before authentication.
            client.Authenticate(emailAccount.Username, utils.Unprotect(emailAccount.Password));
            return client;
        }

        /// <summary>
        /// Messages of the open Inbox that arrived at or after since and whose subject and sender
        /// contain the given texts (empty matches all).
        /// </summary>
        internal IList<IMessageSummary> searchInbox(ImapClient client, DateTime since, string subject, string sender)
        {
            // IMAP searches by day in the server's time zone, so one day more is asked for and
            // the arrival time is compared afterwards.
            SearchQuery query = SearchQuery.DeliveredAfter(since.Date.AddDays(-1));
            // Empty filters add no search term, so they match every message.
            if (subject != "")
            {
                query = query.And(SearchQuery.SubjectContains(subject));
            }
            if (sender != "")
            {
                query = query.And(SearchQuery.FromContains(sender));
            }
            IList<UniqueId> uids = client.Inbox.Search(query);
            if (uids.Count == 0)
            {
                // An empty list is returned directly so Fetch is never called with no uids.
                return new List<IMessageSummary>();
            }
            // Only UniqueId and InternalDate are fetched. The precise cut-off is applied here, in
            // local time, to the day-based search result.
            return client.Inbox.Fetch(uids, MessageSummaryItems.UniqueId | MessageSummaryItems.InternalDate)
                .Where(x => x.InternalDate.HasValue && x.InternalDate.Value.LocalDateTime >= since).ToList();
        }

        private string emailFileName(DateTime received, string subject)
        {
            // The name is the received time as yyyyMMdd_HHmmss, an underscore, then the subject. A
            // null subject leaves the name ending in the underscore.
            string name = received.ToString("yyyyMMdd_HHmmss") + "_" + (subject ?? "");
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                // Each character that is invalid in a file name becomes '_'. For example, subject
                // "Re: a/b" becomes "Re_ a_b".
                name = name.Replace(c, '_');
            }
            return name;
        }

        #endregion
    }
}
