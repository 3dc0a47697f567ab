using System;
using System.IO;
using CyviRia.Security.Crypto;
using Com.Evdanor.Evdanor_transfer.Account;
using Com.Evdanor.Evdanor_transfer.Core;
using Com.Evdanor.Evdanor_transfer.Core.Upload;
using Com.Evdanor.Evdanor_transfer.Logging;
using Com.Evdanor.Evdanor_transfer.Network;
using Com.Evdanor.Evdanor_transfer.SSO;
using Com.Evdanor.Evdanor_transfer.Uploader;
using Com.Evdanor.Evdanor_transfer.Utils;
using Com.Evdanor.Evdanor_transfer.Utils.Task;
using Renci.SshNet;

namespace Com.Evdanor.Evdanor_transfer.Update
{
    /// <summary>
    ///     Manager for controlling Evdanor updates.
    /// </summary>
    public class UpdateManager
    {
        /// <summary>
        /// The file name is joined to DefaultConfigDirectory, and the constructor joins the result
        /// again with the application base, so the cache lives under the install folder.
        /// </summary>
        public static string StatusFile = Path.Combine(TransferManager.DefaultConfigDirectory, "update_content.json");
        /// <summary>
        /// Delays are in milliseconds: 1800000 is 30 minutes before the first check, and 7200000 is
        /// 2 hours between checks.
        /// </summary>
        private static int initialDelay = 1800000;
        private static int refreshDelay = 7200000;
        private readonly BrainTask _fatherTask;

        private readonly ICache<string, UpdateStatus> _statusCache;

        /// <summary>
        ///     Creates an instance of UpdateManager
        /// </summary>
        /// <param name="fatherTask"></param>
        public UpdateManager(BrainTask fatherTask)
        {
            _fatherTask = fatherTask;
            string ExecutingDir = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
            // The cache is keyed by the remote signature string, so each published installer gets
            // its own status entry.
            _statusCache = new Cache<string, UpdateStatus>(Path.Combine(ExecutingDir, StatusFile), false);
        }

        /// <summary>
        ///     Returns the EvdanorConfiguration in the current Configuration
        /// </summary>
        /// <returns>The evdanor configuration, null if not found</returns>
        private static Server GetEvdanorConfiguration()
        {
            // The first server that uses HttpsEvdanor or SftpEvdanor and is configured wins; the
            // order of the container decides which one is used when several match.
            var configurations = EntityContainer<Server>.GetEntities(null);
            foreach (Server conf in configurations)
                if (conf.Protocol == ProtocolType.HttpsEvdanor || conf.Protocol == ProtocolType.SftpEvdanor)
                    if (EvdanorAuthManager.Singleton.GetAuthentificationStatus(conf.Guid) ==
                        BrainAuthStatus.Configured)
                        return conf;
            return null;
        }

        /// <summary>
        ///     Return the signature of last version of the program
        /// </summary>
        /// <returns>The binary signature.</returns>
        private string GetLastSignature(BrainTask task)
        {
            IServerConfiguration conf = GetEvdanorConfiguration();
            if (conf == null) return null; // Not configured, BT may be testing
            string res = "";
            if (conf.Protocol == ProtocolType.HttpsEvdanor)
            {
                Stream stream = conf.GetStream();
                var req = new HttpRequest(HttpType.Get, "https://" + conf.UrlHost + "/download_sig");
                HttpResponse detail = HttpClient.GetResponse(req, task, stream);
                // Only the first line of the response body is kept as the version key.
                res = detail.GetBodyStr().Split('\n')[0];
            }
            else
            {
                string signature = Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, "signature.sig");
                SftpClient client = (UploaderManager.Factory.MakeUploader(conf) as SftpBrainUploader).GetSftpClient();
                // The path is relative to the SFTP client's current directory, so the installer
                // files are looked up in a sibling "download" folder.
                client.ChangeDirectory("../download");
                FileTools.CheckFile(signature);
                using (Stream os = File.Create(signature))
                    client.DownloadFile("EvdanorTransfer_Setup.sig", os);
                res = File.ReadAllText(signature);
                // The temporary signature file is deleted right after reading, so it does not
                // remain in the install folder.
                FileTools.RemoveFile(signature);
            }

            if (res == "") throw new Exception("failed getting signature of binary !");
            return res.ToUpper().Replace("\n", "").Replace("\r", "");
        }

        private static void BackupJson(string dataDir, string suffix)
        {
            var backupDir = Path.Combine(dataDir, "backup" + Path.DirectorySeparatorChar);
            FileTools.TryCopy(Path.Combine(dataDir, "evdanor-transfer.json"), Path.Combine(backupDir, "evdanor-transfer_" + suffix + ".json"));
            // The suffix is the running version, so a backup taken under another version is not
            // overwritten.
            FileTools.TryCopy(Path.Combine(dataDir, "save.json"), Path.Combine(backupDir, "save_" + suffix + ".json"));
        }

        private static void RestoreJson(string dataDir, string suffix)
        {
            var backupDir = Path.Combine(dataDir, "backup" + Path.DirectorySeparatorChar);
            // This mirrors BackupJson. The suffix must equal the one used at backup time, or
            // TryCopy finds no source file.
            FileTools.TryCopy(Path.Combine(backupDir, $"evdanor-transfer_{suffix}.json"), Path.Combine(dataDir, "evdanor-transfer.json"));
            FileTools.TryCopy(Path.Combine(backupDir, $"save_{suffix}.json"), Path.Combine(dataDir, "save.json"));
        }

        private static string DownloadBinary(string path, BrainTask task)
        {
            // There is no null check here; the only caller runs this after GetLastSignature has
            // already found a configured server.
            IServerConfiguration conf = GetEvdanorConfiguration();
            Stream stream = conf.GetStream();
            if (conf.Protocol == ProtocolType.HttpsEvdanor)
            {
                var dwReq = new HttpRequest(HttpType.Get, "https://" + conf.UrlHost + "/download");
                HttpClient.Download(dwReq, path, task, stream);

                var checkReq = new HttpRequest(HttpType.Get, "https://" + conf.UrlHost + "/download_sig");
                HttpResponse checksum = HttpClient.GetResponse(checkReq, task, stream);

                // Returns the raw signature body; the caller trims and upper-cases it.
                return checksum.GetBodyStr();
            }
            else
            {
                SftpClient client = (UploaderManager.Factory.MakeUploader(conf) as SftpBrainUploader).GetSftpClient();
                client.ChangeDirectory("../download");

                FileTools.CheckFile(path);
                using (Stream os = File.Create(path))
                    client.DownloadFile("EvdanorTransfer_Setup.sig", os);

                // The same path first holds the signature, and is then overwritten by the
                // installer below. The order matters because the signature text must be read
                // before the second File.Create truncates the file.
                string signature = File.ReadAllText(path);

                using (Stream os = File.Create(path))
                    client.DownloadFile("EvdanorTransfer_Setup.msi", os);

                return signature;
            }
        }

        private void Upgrade(string lastSignature, BrainTask task)
        {
            string tmpPath = Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, "update.msi");

            // Download binary
            string signature = DownloadBinary(tmpPath, task).ToUpper().Split('\n')[0];

            // The hex digest must appear somewhere in the upper-cased first line of the signature.
            // This relies on ToHexa producing upper case; a lower-case digest would never match.
            string checksum = HashTool.ToHexa(HashTool.SHA256CheckSum(tmpPath));
            if (!signature.Contains(checksum))
            {
                LoggerManager.Log.Trace("'" + signature + "' != '" + checksum + "'");
                throw new Exception("Update : failed while comparing checksums");
            }

            // The checksum only shows the download arrived intact. This separate signature check
            // on the file decides whether the installer is run at all.
            if (!CryptoEvdanorSignature.CheckFileSignature(tmpPath))
            {
                FileTools.RemoveFile(tmpPath);
                var ex = new Exception(
                    "EvdanorTransfer downloaded an MSI file that doesn't seems to be made by Evdanor, to prevent any security risk the corresponding file has been removed.\n");
                LoggerManager.Log.Fatal(ex);
                throw ex;
            }

            tmpPath = Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, "update.exe");
            FileTools.RemoveFile(tmpPath);
            // The updater executable is copied rather than run in place, presumably so the updater
            // can replace BT_Update.exe while it runs.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, "BT_Update.exe"), tmpPath);

            // Save configuration
            BackupJson(Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, "BT"), AssemblyInformation.Version.ToString());

            // Save the download status (to not refresh the update again and again)
            _statusCache.Set(lastSignature, UpdateStatus.Updating, false);
            // The status is saved before the updater starts, so a restart caused by the install
            // does not try the same version again.
            _statusCache.Save();

            System.Diagnostics.Process.Start(tmpPath);
        }

        /// <summary>
        ///     Start to regularly check if an update is available
        /// </summary>
        public void Update()
        {
            BrainTask thread = _fatherTask.AddBrainTask("Automatic Updater");
            thread.Start(delegate
            {
                // Wait here is unconditional, while WatchForUpdate uses WaitStop to exit early
                // when a stop is requested.
                thread.Wait(initialDelay);
                LoggerManager.Log.Trace("Starting auto updater");
                WatchForUpdate(thread);
                LoggerManager.Log.Trace("Stopping auto updater");
            });
        }

        private void WatchForUpdate(BrainTask current)
        {
            // The loop waits before every check, so the first check happens at initialDelay +
            // refreshDelay.
            while (!current.WaitStop(refreshDelay))
                try
                {
                    if (current.ShouldClose()) break;

                    //Check for update
                    string lastSignature = GetLastSignature(current);
                    if (lastSignature == null) continue; // Evdanor not set

                    // Any stored status other than NotDownloaded, including Error, blocks retries for that
                    // signature. A failed installer is only retried after a new one is published.
                    if (_statusCache.Get(lastSignature) != UpdateStatus.NotDownloaded) continue; // Already updating or up to date

                    // Upgrade (will restart service if possible)
                    try
                    {
                        Upgrade(lastSignature, current);
                    }
                    catch (Exception exception) // Binary could not be replaced
                    {
                        _statusCache.Set(lastSignature, UpdateStatus.Error, false);
                        _statusCache.Save();
                        LoggerManager.Log.Info(exception);
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions are logged and swallowed, so one failed check never ends the
                    // watcher thread.
                    LoggerManager.Log.Error(ex.AsBrainTaskException(current)); // Ensure silence
                }
        }
    }
}
