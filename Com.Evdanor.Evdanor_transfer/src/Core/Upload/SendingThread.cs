using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.IO.Compression;
using Com.Evdanor.Evdanor_transfer.Account;
using Com.Evdanor.Evdanor_transfer.Network;
using Com.Evdanor.Evdanor_transfer.Network.Pac;
using Com.Evdanor.Evdanor_transfer.Uploader;
using Com.Evdanor.Evdanor_transfer.Utils;
using Com.Evdanor.Evdanor_transfer.Utils.Task;
using Com.Evdanor.Evdanor_transfer.Logging;

namespace Com.Evdanor.Evdanor_transfer.Core.Upload
{
    public class SendingThread : IRunnable, ITreeNode<BrainTask>, IServerConfiguration
    {
        // ------------------------------------------ Public -------------------------------------

        public List<FileInfo> List;

        /// <summary>
        /// Input file(s)
        /// </summary>
        public string[] Inputs
        {
            get
            {
                lock (_lockInput)
                    return _inputs;
            }
            set
            {
                lock (_lockInput)
                {
                    if (value == null)
                        return;

                    // The getter takes _lockInput again on the same thread; this works because
                    // Monitor locks are reentrant. A non-null value can be set only once Inputs
                    // has been cleared, and null is ignored.
                    if (Inputs != null)
                        throw new AccessViolationException("Cannot set inputs while current list is not null !");

                    _inputs = value;
                }
            }
        }

        /// <summary>
        /// The directory holding the temporary zip directory
        /// </summary>
        public string ServerDirectory
        {
            get { return _serverDirectory; }
            set { _serverDirectory = value; }
        }

        /// <summary>
        /// The directory containing the files to upload
        /// </summary>
        public string FilesDirectory
        {
            get { return _filesDirectory; }
            set { _filesDirectory = value; }
        }

        /// <summary>
        /// Server configuration parameters
        /// </summary>
        public Server ServerConfig
        {
            get { return _server; }
            set { _server = value; }
        }

        public long FilesSize { get; set; }

        /// <summary>
        /// TimeOut, passed through to ServerConfig
        /// </summary>
        public int TimeOut
        {
            // Dereferences _server directly, so ServerConfig must be set before this property or
            // the ones below are used.
            get { return _server.TimeOut; }
            set { _server.TimeOut = value; }
        }

        /// <summary>
        /// Proxy manager
        /// </summary>
        public ProxyManager Proxy { get; set; }

        public long Progress { get; set; }

        public Guid Guid
        {
            get { return _server.Guid; }
            set { _server.Guid = value; }
        }

        public string SftpDirectory
        {
            get { return _server.SftpDirectory; }
            set { _server.SftpDirectory = value; }
        }

        /// <summary>
        /// BrainTask representing the thread
        /// </summary>
        public BrainTask Task
        {
            get { return _task; }
            set { _task = value; }
        }

        /// <summary>
        /// Account to send files to
        /// </summary>
        public SecuredCredentials Credentials
        {
            get { return ServerConfig.Credentials; }
            set { ServerConfig.Credentials = value; }
        }

        /// <summary>
        /// Which protocol ?
        /// </summary>
        public ProtocolType Protocol
        {
            get { return ServerConfig.Protocol; }
            set { ServerConfig.Protocol = value; }
        }

        /// <summary>
        /// Url of the server
        /// </summary>
        public string UrlHost
        {
            get { return ServerConfig.UrlHost; }
            set { ServerConfig.UrlHost = value; }
        }

        /// <summary>
        /// Server port
        /// </summary>
        public int Port
        {
            get { return ServerConfig.Port; }
            set { ServerConfig.Port = value; }
        }

        /// <summary>
        /// Server bandwith
        /// </summary>
        public int Bandwith
        {
            get { return ServerConfig.Bandwith; }
            set { ServerConfig.Bandwith = value; }
        }

        /// <summary>
        /// Default constructor
        /// </summary>
        public SendingThread()
        {
            _lockInput = new object();
            _jobs = null;
            _inputs = null;
        }

        /// <summary>
        /// Update file list
        /// </summary>
        /// <param name="files"></param>
        public void SetJob(string[] files)
        {
            if (files == null)
                return;

            lock (_lockInput)
            {
                if (_task == null)
                    throw new InvalidOperationException("Braintask is null !");

                // Throws when the previous list has not yet been picked up by WaitForJobs.
                if (Inputs != null)
                    throw new InvalidOperationException("Cannot give _jobs to a working thread !");

                Inputs = files;
                // Update is what makes ShouldUpdate true in WaitForJobs, so Inputs must be
                // assigned before it.
                _task.Update();
            }
        }


        // ------------------------------------------ Private -------------------------------------

        /// <summary>
        /// Name of the zip directory
        /// </summary>
        private const string ZipDirectory = "temp";

        /// <summary>
        /// Braintask for this thread
        /// </summary>
        private BrainTask _task;

        /// <summary>
        /// Uploader with the current connection
        /// </summary>
        private IUploader uploader;

        /// <summary>
        /// Files relative directory
        /// </summary>
        private string _filesDirectory;

        /// <summary>
        /// Server relative directory
        /// </summary>
        private string _serverDirectory;

        /// <summary>
        /// Input lock object
        /// </summary>
        private readonly object _lockInput;

        /// <summary>
        /// _jobs that must be completed
        /// </summary>
        private string[] _jobs;

        /// <summary>
        /// Inputs files
        /// </summary>
        private string[] _inputs;

        /// <summary>
        /// Server parameters
        /// </summary>
        private Server _server;

        /// <summary>
        /// wait for the input _jobs and build the file list
        /// Returns true if the thread ask to stop itself
        /// </summary>
        /// <param name="self"></param>
        /// <returns></returns>
        private bool WaitForJobs(BrainTask self)
        {
            // New jobs are taken only when the previous list is fully sent, so inputs given
            // meanwhile wait in _inputs.
            if (List.Count == 0)
            {
                // Polls every 5 ms until an update brings jobs or the task is asked to stop.
                // Inputs is taken and cleared under the lock, so SetJob can then accept a new
                // list.
                while (_jobs == null
                       && !self.Wait(5))
                    if (self.ShouldUpdate())
                    {
                        lock (_lockInput)
                        {
                            _jobs = Inputs;
                            _inputs = null;
                        }

                        self.ClearUpdate();
                    }


                // A stop request can end the wait while _jobs is still null, so this return must
                // come before the loop.
                if (self.IsStop())
                    return true;

                foreach (var fileName in _jobs)
                {
                    var path = Path.Combine(_filesDirectory, fileName);
                    // Missing files are logged and skipped, so List may end up shorter than the
                    // job list, or empty.
                    if (File.Exists(path))
                    {
                        List.Add(new FileInfo(path));
                    }
                    else
                    {
                        LoggerManager.Log.Error(new FileNotFoundException("File Sender : Input file '" + fileName + "' isn't valid .. skipping !"));
                    }
                }

                _jobs = null;
            }

            return false;
        }

        /// <summary>
        /// Try to upload a file until successful
        /// </summary>
        private bool TryUpload(BrainTask self, string sendFileName, int filesCount = 1)
        {
            uploader = uploader ?? UploaderManager.Factory.MakeUploader(this);
            FilesSize = FileTools.GetLength(sendFileName);
            bool uploaded = false;
            // After three failed attempts the exception leaves TryUpload and reaches Run's outer
            // handler, which logs it, reloads the PAC and waits 10 s. The batch is kept, so the
            // whole process is retried.
            const int max_failure_before_file_upload_reset = 3;
            int nb_upload_failure = 0;
            while(!uploaded && !self.IsStop())
            {
                try
                {
                    Progress = 0;
                    uploader.Upload(self, sendFileName, filesCount);
                    LoggerManager.Log.Trace("Sending " + sendFileName);
                    uploaded = true;
                }
                catch (Exception x)
                {
                    LoggerManager.Log.Trace(x);
                    // The uploader is rebuilt after every failure so the next attempt uses a fresh
                    // connection.
                    uploader.Dispose();
                    uploader = UploaderManager.Factory.MakeUploader(this);
                    ServerConfig.LastError = DateTime.UtcNow;
                    ++nb_upload_failure;
                    if (nb_upload_failure >= max_failure_before_file_upload_reset)
                        throw new BrainTaskException(self, "to much upload failures : restarting the file upload process.", x);
                    self.WaitStop(2000);
                }
            }
            // Returns false only when a stop ends the loop before any attempt succeeds, so nothing
            // is marked as sent.
            return uploaded;
        }

        /// <summary>
        /// Run the current thread
        /// </summary>
        /// <param name="self">Thread braintask</param>
        public void Run(BrainTask self)
        {
            // The temp folder lies under ServerDirectory, and Run re-creates it on each pass if it
            // was removed.
            var zipFolder = new DirectoryInfo(Path.Combine(ServerDirectory, ZipDirectory));
            string outputPath = "";
            var fileCount = 0;

            // Run owns List: it is created here, filled only by WaitForJobs and emptied only after
            // a successful upload, so a file stays queued until its upload succeeds.
            List = new List<FileInfo>();
            List<FileInfo> filesToSend = new List<FileInfo>();
            // Add a small delay before processing
            self.Wait(2500);

            while (!self.WaitStop(1000))
            {
                try
                {
                    if (!zipFolder.Exists)
                    {
                        zipFolder.Create();
                    }

                    if (filesToSend.Count == 0)
                    {
                        if (WaitForJobs(self))
                            break; // Asked to stop

                        if (List.Count == 0)
                            continue;

                        // Without compression only List[0] is sent per pass. The rest stay in List
                        // and go out one by one on later passes.
                        if (!ServerConfig.Compress)
                        {
                            filesToSend.Add(List[0]);
                            if (List.Count > 1)
                            {
                                LoggerManager.Log.Error("Can not send multiple files without zip, will send them one by one ...");

                            }
                            outputPath = filesToSend[0].FullName;
                            fileCount = 1;
                        }
                        else
                        {
                            filesToSend.AddRange(List);
                            // fileCount is set from List when the batch is built and lowered
                            // with filesToSend when a failed zip halves it.
                            fileCount = List.Count;
                            outputPath = Path.Combine(ServerDirectory, ZipDirectory,
                                                      Path.GetFileNameWithoutExtension(filesToSend[0].Name) +
                                                      "." + UploaderManager.Factory.GetZipExtension(this));
                            if (File.Exists(outputPath))
                                File.Delete(outputPath);
                        }
                    }

                    // List was filled by an earlier pass but filesToSend may still be non-empty,
                    // so this second check covers a batch whose files were all removed.
                    if (List.Count == 0)
                        continue;

                    if (ServerConfig.Compress)
                    {
                        try
                        {
                            CompressionLevel lvl = CompressionLevel.Fastest;
                            if (!ServerConfig.FastFileCompression)
                                lvl = CompressionLevel.Optimal;
                            ZipManager.Create(outputPath, filesToSend, lvl);
                            //clean gc for zip memory allocation - take care of this, fix for out of memory zip exception (tod process too much files or create huge zip)
                            System.GC.Collect(); //Clean useless memory allocation
                            System.GC.WaitForPendingFinalizers();
                           
                        }
                        catch (Exception x)
                        {
                            System.GC.Collect(); //Clean useless memory allocation
                            System.GC.WaitForPendingFinalizers();
                            LoggerManager.Log.Info("Zip failed to compress " + (List.Count) +
                                " files, will try with half as much.");
                            //zip failed and is likely caused by out of memory while zip a lot of files (> 200 in 200mo) leading to useless memory allocation
                            // we remove one half zip attempt in this case.
                            int nbToKeep = Math.Max((filesToSend.Count) / 2, 1);
                            // Only a failure at a single file is logged as an error; larger
                            // batches just shrink quietly.
                            if (nbToKeep == 1)
                                LoggerManager.Log.Error(x);
                            // Halving always keeps the front of the batch, so repeated zip
                            // failures shrink it toward the first file, e.g. 200 files go to 100,
                            // then 50, and never below 1. The next pass sees a non-empty
                            // filesToSend and retries the zip with the smaller set.
                            filesToSend = filesToSend.GetRange(0, nbToKeep);
                            fileCount = nbToKeep;
                            continue;
                        }
                    }

                    // Try to upload until success
                    if (TryUpload(self, outputPath, fileCount))
                    {
                        // Only files in filesToSend are marked and removed, so files left out by
                        // halving or by the one-at-a-time rule stay in List for the next batch.
                        foreach (var file in filesToSend)
                        {
                            ServerConfig.MarkAsSent(file.Name);
                            List.Remove(file);
                        }

                        filesToSend.Clear();
                    }
                }
                catch (Exception x)
                {
                    LoggerManager.Log.Error(x);
                    ServerConfig.LastError = DateTime.UtcNow;
                    PacParser.ReloadPac();

                    self.WaitStop((1000 * 10));
                }

                // This runs after every pass, including the skipped and failed ones, so each zip
                // attempt starts without a leftover archive. outputPath points into the temp
                // folder only while Compress is on.
                if (ServerConfig.Compress)
                {
                    File.Delete(outputPath);
                }

            }
        }

        public void Start()
        {
            lock (_lockInput)
            {
                // The stop hook is registered before the task starts so the uploader can be
                // disposed when the task stops. The uploader may still be null here, hence the
                // null check.
                _task.OnStopTask = new ThreadStart(() =>
                                                {
                                                    uploader?.Dispose();
                                                });
            _task.Start(new ThreadStart(() => Run(_task)), ThreadPriority.Normal);
            }
        }

        public void Stop()
        {
            _task.Stop();
            uploader?.Dispose();
        }

        public BrainTask GetValue()
        {
            return _task.GetValue();
        }

        public void SetValue(BrainTask val)
        {
            _task = val;
            _task.Name = "sending thread";
        }

        public ITreeNode<BrainTask> AddChild()
        {
            return _task.AddChild();
        }

        public List<ITreeNode<BrainTask>> GetChilds()
        {
            return _task.GetChilds();
        }

        public ITreeNode<BrainTask> GetParent()
        {
            return _task.GetParent();
        }
    }
}
