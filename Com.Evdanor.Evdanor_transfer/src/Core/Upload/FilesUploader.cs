/*
 * Holds the upload-side configuration and applies it to a list of Server objects: file and server
 * directories, compression, bandwidth, and several process-wide settings that the setters write
 * straight into static members of ProxyManager, PacParser, CryptoManager and HttpAuthManager.
 * SetValue must attach a BrainTask node before Start or Stop. Start marks the uploader as started
 * and launches a child task that runs Run, renewing certificates every ten minutes. It then
 * reapplies the PAC URL and configures and starts each server on its own child node. Stop clears
 * the started flag, stops the task and stops every server.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading;
using Com.Evdanor.Evdanor_transfer.Account;
using Com.Evdanor.Evdanor_transfer.Logging;
using Com.Evdanor.Evdanor_transfer.Network;
using Com.Evdanor.Evdanor_transfer.SSO;
using Com.Evdanor.Evdanor_transfer.Utils;
using Com.Evdanor.Evdanor_transfer.Utils.Task;
using Newtonsoft.Json;
using Com.Evdanor.Evdanor_transfer.Network.Pac;

namespace Com.Evdanor.Evdanor_transfer.Core.Upload
{
    [JsonObject(MemberSerialization.OptIn)]
    public class FilesUploader : IRunnable, ITreeNode<BrainTask>, INotifyPropertyChanged
    {
        /// <summary>
        /// Lower bound that the BigFilesLimit setter clamps to, in the same unit as that property.
        /// </summary>
        private const int MinimalBigFileSize = 512;

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(String name)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if(handler != null) handler(this, new PropertyChangedEventArgs(name));
        }

        private String _fileDirectory;
        private String _serverDirectory;
        private String _pacUrl;
        private List<Server> _serverList;

        private BrainTask _task;
        private BrainTask _renewTask;
        private readonly TimeSpan _renewTaskInterval = new TimeSpan(0,10,0);
        private DateTime _nextRenew;

        private bool _compress;
        private bool _multiCompress;
        private bool _compressFast;
        private int _compressDelay;
        private int _bandwith;

        /// <summary>
        /// Static, so every FilesUploader shares one limit and the last assignment wins.
        /// </summary>
        private static int _bigFilesLimit;

        private bool _isStarted;

        [JsonProperty("BigFilesSize")]
        [System.ComponentModel.DefaultValue(4096)]
        public int BigFilesLimit
        {
            get
            {
                return _bigFilesLimit;
            }
            set
            {
                // For example, 100 becomes 512, while the default 4096 is kept as it is.
                _bigFilesLimit = Math.Max(value, MinimalBigFileSize);
            }
        }

        public static int BigFilesSize
        {
            get
            {
                // Converts the limit by a factor of 1024: 4096 gives 4,194,304 and the 512 minimum
                // gives 524,288.
                return _bigFilesLimit*1024;
            }
        }

        [JsonProperty("Proxy")]
        public ProxyManager Proxy
        {
            set
            {
                // A null value leaves the shared proxy unchanged, yet the change event is still
                // raised.
                if(value != null)
                {
                    ProxyManager.SingleProxy = value;
                }
                OnPropertyChanged("Proxy");
            }
            get
            {
                return ProxyManager.SingleProxy;
            }
        }

        [JsonProperty("FilesDirectory")]
        [System.ComponentModel.DefaultValue("data\\incoming\\")]
        public String FileDirectory
        {
            get
            {
                return _fileDirectory;
            }

            set
            {
                if(value == null) return;
                _fileDirectory = value;
                OnPropertyChanged("FileDirectory");
                try
                {
                    FileTools.MakeDirectory(value);
                }
                catch(Exception e)
                {
                    LoggerManager.Log.Error(new Exception("Could not access the file directory",e));
                }
            }
        }

        [JsonProperty("ServersRootDirectory")]
        [System.ComponentModel.DefaultValue("data\\servers\\")]
        public String ServerDirectory
        {
            get
            {
                return _serverDirectory;
            }
            set
            {
                if(value == null) return;
                _serverDirectory = value;
                OnPropertyChanged("ServerDirectory");
                try
                {
                    FileTools.MakeDirectory(value);
                }
                catch(Exception e)
                {
                    LoggerManager.Log.Error(new Exception("Could not access the server directory", e));
                }
            }
        }

        [JsonProperty("UsesCompression")]
        [System.ComponentModel.DefaultValue(true)]
        public bool Compress
        {
            get
            {
                return _compress;
            }
            set
            {
                _compress = value;
                // Turning compression off also turns multiple compression off; turning it back on
                // leaves CompressMultiple false until it is set again.
                if(!_compress)
                    CompressMultiple = false;
                OnPropertyChanged("Compress");
            }
        }

        [JsonProperty("CompressMultiple")]
        [System.ComponentModel.DefaultValue(true)]
        public bool CompressMultiple
        {
            get
            {
                return _multiCompress;
            }
            set
            {
                _multiCompress = value;
                OnPropertyChanged("CompressMultiple");
            }
        }

        [JsonProperty("CompressFast")]
        [System.ComponentModel.DefaultValue(true)]
        public bool CompressFast
        {
            get
            {
                return _compressFast;
            }
            set
            {
                _compressFast = value;
                OnPropertyChanged("CompressFast");
            }
        }

        [JsonProperty("CompressDelay")]
        [System.ComponentModel.DefaultValue(5)]
        public int CompressDelay
        {
            get
            {
                return _compressDelay;
            }
            set
            {
                _compressDelay = value;
                OnPropertyChanged("CompressDelay");
            }
        }

        [JsonProperty("Bandwith")]
        [System.ComponentModel.DefaultValue(0)]
        public int Bandwith
        {
            get
            {
                return _bandwith;
            }
            set
            {
                _bandwith = value;
                OnPropertyChanged("Bandwith");
                // The value is multiplied by 1024 for each server already in the list, so 100
                // becomes 102400 on every Server; servers added later get the value when Start
                // runs.
                foreach(Server server in ServerList)
                {
                    server.Bandwith = _bandwith*1024;
                }
            }
        }

        [JsonProperty("PacProxyURL")]
        public String PacProxyUrl
        {
            get
            {
                return _pacUrl;
            }
            set
            {
                try
                {
                    _pacUrl = value;

                    // The PAC file is only set up once Start has set _isStarted and the proxy type
                    // is Pac; before that the URL is just stored, and Start reassigns it to
                    // trigger the setup.
                    if(_isStarted && Proxy.ProxyType == ProxyType.Pac)
                    {
                        PacParser.SetupPac(_pacUrl);
                    }
                }
                catch(Exception e)
                {
                    // Failures are logged and swallowed, and the URL stays stored because it was
                    // assigned before the setup call.
                    LoggerManager.Log.Fatal(new Exception("Could not setup the proxy pac ...", e));
                }
            }
        }

        [JsonProperty("PacProxyCredentials")]
        public SecuredCredentials PacUser
        {
            get
            {
                return PacParser.Credentials;
            }
            set
            {
                // A null value from configuration is replaced by a new SecuredCredentials
                // instance, so the parser is given an object rather than null.
                PacParser.Credentials = value ?? new SecuredCredentials("","","");
            }
        }

        [JsonProperty("EvdanorCertificateCheck")]
        [System.ComponentModel.DefaultValue(true)]
        public Boolean EvdanorCertificateCheck
        {
            get
            {
                // This property and UnsafeOfflineRevocation only pass through to static
                // CryptoManager flags, so they apply to the whole process and not to one uploader.
                return CryptoManager.AcceptEvdanorCertificateCheck;
            }
            set
            {
                CryptoManager.AcceptEvdanorCertificateCheck = value;
            }
        }

        [JsonProperty("OfflineRevocationFix")]
        [System.ComponentModel.DefaultValue(false)]
        public Boolean UnsafeOfflineRevocation
        {
            get
            {
                return CryptoManager.AcceptOutdatedCrl;
            }
            set
            {
                CryptoManager.AcceptOutdatedCrl = value;
            }
        }

        [JsonProperty("ServersConf")]
        public List<Server> ServerList
        {
            get
            {
                // Created on first read, so a null assigned by the setter or by deserialization
                // turns into an empty list here.
                if(_serverList == null)
                {
                    _serverList = new List<Server>();
                }
                return _serverList;
            }
            set
            {
                _serverList = value;
                OnPropertyChanged("ServerList");
            }
        }

        [JsonProperty("OverrideAuthToBasic")]
        [System.ComponentModel.DefaultValue(false)]
        public bool OverrideAuthToBasic
        {
            get
            {
                return HttpAuthManager.OverrideAuthToBasic;
            }

            set
            {
                if(value)
                {
                    LoggerManager.Log.Warning("Overriding HTTP authentication to basic !");
                }
                HttpAuthManager.OverrideAuthToBasic = value;
            }
        }

        [JsonConstructor]
        public FilesUploader()
        {
            // ApplyDefaultValues runs before deserialization assigns any member, and the list
            // exists up front, so setters such as Bandwith can iterate it during loading.
            DefaultValue.ApplyDefaultValues(this);
            _serverList = new List<Server>();
        }

        public FilesUploader(String execDir, String dataDir) : this()
        {
            // For example, a dataDir of C:\app\data gives C:\app\data\incoming\ and
            // C:\app\data\servers\, and the setters create both directories.
            FileDirectory = Path.Combine(dataDir, "incoming\\");
            ServerDirectory = Path.Combine(dataDir, "servers\\");
        }

        //Adds a new sender to uploader servers, assuming a windows directory structur
        public Server NewServer(String adr, int port)
        {
            // Uses the current directory fields, so new servers start with whatever paths are set
            // now; Start passes the paths to each server again.
            var n = Server.NewServer(_fileDirectory, _serverDirectory, adr, port);

            AddServer(n);
            return n;
        }

        public Server NewServer()
        {
            var n = Server.NewServer(_fileDirectory,_serverDirectory);
            AddServer(n);
            return n;
        }

        public void AddServer(Server n)
        {
            _serverList.Add(n);
        }

        public void Start()
        {
            // The lock keeps two concurrent Start calls from interleaving their task creation and
            // server setup.
            lock(this)
            {
                _isStarted = true;

                _renewTask = _task.AddBrainTask("Certificate renewer");
                _renewTask.Start(() => { Run(_renewTask); }, ThreadPriority.Normal);

                // The self-assignment reruns the PacProxyUrl setter now that _isStarted is true,
                // so a PAC proxy gets set up.
                PacProxyUrl = PacProxyUrl;

                foreach(var server in ServerList)
                {
                    // Each server is given the directories, a child task node, the compression
                    // settings and the scaled bandwidth before it starts.
                    server.SetDirs(_fileDirectory, _serverDirectory);
                    server.SetValue(AddChild().GetValue());
                    server.SetCompression(Compress, CompressMultiple, CompressDelay, CompressFast);
                    server.Bandwith = Bandwith*1024;

                    // An exception here is not caught, so it leaves Start and the servers after
                    // this one in the list are not started.
                    server.Start();
                }
            }
        }

        public void Stop()
        {
            _isStarted = false;
            _task.Stop();

            foreach(var server in ServerList)
            {
                server.Stop();
            }
        }

        public void renewCerts()
        {
            foreach(var server in ServerList)
            {
                try
                {
                    // Only servers using the HttpsEvdanor protocol whose certificate
                    // EvdanorAuthManager reports as needing renewal are renewed.
                    if(server.Protocol == ProtocolType.HttpsEvdanor && EvdanorAuthManager.Singleton.NeedsRenewal(server.Guid))
                    {
                        SsoRenew.RenewCertificate(server);
                    }
                }
                catch(Exception e)
                {
                    // A failure is logged as a warning and the loop moves on, so one server does
                    // not block renewal of the rest.
                    LoggerManager.Log.Warning(e);
                }
            }
        }

        public void Run(BrainTask self)
        {
            while (!self.IsStop())
            {
                try
                {
                    if(DateTime.UtcNow > _nextRenew)
                    {
                        // The next time is set first, so a renewal pass that fails still waits the
                        // full ten minutes before the next try.
                        _nextRenew = DateTime.UtcNow + _renewTaskInterval;
                        renewCerts();
                    }
                    
                     // Polls every ten seconds; _nextRenew starts at DateTime.MinValue, so the
                     // first pass renews at once.
                     self.Wait(10000);
                }
                catch (Exception e)
                {
                    LoggerManager.Log.Error(e);
                    // Exceptions outside renewCerts, such as from Wait, are logged and rethrown,
                    // which ends the renewer loop.
                    throw;
                }
            }
        }

        public BrainTask GetValue()
        {
            return _task.GetValue();
        }

        public void SetValue(BrainTask val)
        {
            // Must be called before Start, Stop or any tree method, since all of them dereference
            // _task.
            _task = val;
            _task.Name = "File Uploader";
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
