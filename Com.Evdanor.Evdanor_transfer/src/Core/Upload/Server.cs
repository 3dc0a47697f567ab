using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Com.Evdanor.Evdanor_transfer.Account;
using Com.Evdanor.Evdanor_transfer.Core.Download;
using Com.Evdanor.Evdanor_transfer.Core.Files;
using Com.Evdanor.Evdanor_transfer.Core.InterProcess;
using Com.Evdanor.Evdanor_transfer.Logging;
using Com.Evdanor.Evdanor_transfer.Network;
using Com.Evdanor.Evdanor_transfer.SSO;
using Com.Evdanor.Evdanor_transfer.Utils;
using Com.Evdanor.Evdanor_transfer.Utils.Task;
using Newtonsoft.Json;

// ReSharper disable ConvertToAutoPropertyWhenPossible
// ReSharper disable ConvertToAutoProperty
namespace Com.Evdanor.Evdanor_transfer.Core.Upload
{
	/// <summary>
	/// Classe définissant un serveur :
	/// Il contient les paramètres d'IP/ports et toute les informations nécessaires à la connexion.
	/// Il s'occupe aussi d'enregistrer les fichiers qu'il doit envoyer (obtenus par le FilesUploader) puis de les envoyer via un Sender
	/// </summary>
	[JsonObject(MemberSerialization.OptIn)]
  public class Server : Entity, IRunnable, ITreeNode<BrainTask>, INotifyPropertyChanged, IServerConfiguration, IDisposable
	{
		/// <summary>
		/// The maximum number of small files put into one compressed batch.
		/// </summary>
		private const int FilesLimit = 512;

    /// <summary>
    /// Methode renvoyant le port par défaut en fonction du protocole donné
    /// </summary>
	  private static int DefaultPort(ProtocolType type)
    {
      switch (type)
      {
        case ProtocolType.Https:
        case ProtocolType.HttpsEvdanor:
        case ProtocolType.HttpsUnsecure:
          return 443;
        case ProtocolType.Http:
          return 80;
        case ProtocolType.SftpEvdanor:
          return 2222;
      }
      // Every protocol not listed above, SFTP included, defaults to 22.
      return 22;
    }

    /// <summary>
    /// Always returns null, and assignments are ignored. The real task is held in _task through
    /// SetValue.
    /// </summary>
    public BrainTask Task
    {
      get
      {
        return null;
      }
      set
      {
      
      }
    }

    /// <summary>
    /// Le timeout des requètes web 
    /// </summary>
    public int TimeOut { get; set; }

    /// <summary>
    /// Le proxy à utiliser
    /// </summary>
   public ProxyManager Proxy { get; set; }

    /// <summary>
    /// Always 0, and assignments are ignored.
    /// </summary>
    public long Progress
    {
      get
      {
        return 0L;
      }
      set
      {
      
      }
    }

		/// <summary>
		/// Le répertoire distant pour ce serveur en utilisation sftp(utilisé seulement pour les envoi user)
		/// </summary>
    [JsonProperty("SftpDirectory")]
    [DefaultValue("")]
    public string SftpDirectory { get; set; }    

		/// <summary>
		/// The Adr JSON property has Order = 99, so it is written after Protocol. When a saved file
		/// is read back, Protocol is therefore already set when the RealUrl setter checks it.
		/// </summary>
		private string _adr;

		/// <summary>
		/// Le nom de la cible lors de la connexion.
		/// </summary>
		[JsonProperty("Adr", Order = 99)]
		[DefaultValue("mycloud.example")]
		public string RealUrl
		{
			get
			{
				return _adr;
			}
			set
			{
				// For Http hosts, the stored address is cleared and resolved. Once authenticated,
				// "onboard" in the resolved host is replaced by the product name.
				if (Protocol == ProtocolType.Http || Protocol == ProtocolType.SftpEvdanor)
				{
					_adr = EvdanorDomainManager.ClearEvdanorHost(value);
					_localHost = EvdanorDomainManager.ResolveEvdanorHost(_adr);

					if (EvdanorAuthManager.Singleton?.GetAuthentificationStatus(Guid) == BrainAuthStatus.Configured)
						_localHost = _localHost.Replace("onboard", EvdanorAuthManager.Singleton.GetProductInfo(Guid).ProductName);
				}
				else
				{
					_adr = value;
					_localHost = _adr;
				}
			}
		}


		private string _localHost;

		/// <summary>
		/// Le nom de la cible lors de la connexion.
		/// </summary>
		public string UrlHost
		{
			get
			{
				return _localHost;
			}
			set
			{
				RealUrl = value;
				OnPropertyChanged("UrlHost");
			}
		}


		private int _port;
		/// <summary>
		/// Le port associé à l'adresse adr.
		/// </summary>
		[JsonProperty("Port"), DefaultValue(0)]
    public int Port
    {
      get
      {
        return _port;
      }
      set
      {
        _port = value;
        OnPropertyChanged("Port");
      }
    }

    private int _bandwith;
    /// <summary>
    /// La bande passante allouée à ce serveur
    /// </summary>
    [DefaultValue(0)]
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
      }
    }

		private ProtocolType _protocolType;

		/// <summary>
		/// Le type de protocole utilisé pour la communication.
		/// </summary>
		/// <remarks>Les protocoles FTP/SFTP ne permettent pas d'envoyer d'un coup plusieurs fichiers(seulement le dossier lui même).
		/// Il faut donc portionner le dossier en plusieurs envois, ce qui n'est pas souhaitable.</remarks>
		[JsonProperty("Protocol"), DefaultValue(ProtocolType.Https)]
    public ProtocolType Protocol
    {
      get
      {
        return _protocolType;
      }
      set
      {
        // The port follows the protocol only while it is 0 or still the old protocol's default.
        // For example, 22 under the SFTP default becomes 443 when switching to Https, but 8443 is
        // kept.
        if (Port == DefaultPort(_protocolType) || Port == 0)//Si on n'a pas changé le port on peut changé le port de service
        {
          Port = DefaultPort(value);
        }
        
        _protocolType = value;
        OnPropertyChanged("Protocol");
      }
    }
    
    private SecuredCredentials _credentials;
    /// <summary>
    /// Le login/mot de passe permettant l'accès au serveur.
    /// </summary>
    [JsonProperty("Credentials")]
    public SecuredCredentials Credentials
    {
      get
      {
	      // ReSharper disable once ConditionIsAlwaysTrueOrFalse
	      if (_credentials == null)
				{
					// Never returns null. An empty credential set is created on first read.
					_credentials = new SecuredCredentials("", "", "");
				}
        return _credentials;
      }
      set
      {
        _credentials = value;
        OnPropertyChanged("Credentials");
      }
    }

    private bool _compress;

    public bool Compress { get { return _compress; } set { _compress = value; } }

    public bool MultipleFileCompression { get; set; }
    public bool FastFileCompression { get; set; }

		/// <summary>
		/// Le répertoire des messages de ce serveur
		/// </summary>
    public string ServerDirectory
    {
      get
      {
        lock (_lockInput)
        {
          return _serverDirectory;
        }
      }
      set
      {
        lock (_lockInput)
        {
          _serverDirectory = value;
        }
      }
    }

    

    /// <summary>
    /// This field is static, so SetDirs and every constructor change the files directory for all
    /// servers.
    /// </summary>
    private static string _filesDirectory;

		private string _stateDirectory;

		private string _serverDirectory;

		/// <summary>
		/// Files whose size is at least this threshold go to the big-file sender. Smaller files go
		/// to the small-file sender.
		/// </summary>
		private readonly int _bigFilesSize = FilesUploader.BigFilesSize;

		private readonly object _lockInput;

		private DateTime _nextQueueUpdate;

		private System.Collections.Generic.List<FileData> _queuedFileList;
		private System.Collections.Generic.List<FileData> _smallFileQueue = new System.Collections.Generic.List<FileData>();
		private System.Collections.Generic.List<FileData> _bigFileQueue = new System.Collections.Generic.List<FileData>();
		private BrainTask _task;

    public System.Collections.Generic.List<string> FilesList
    {
      get
      {
        var filelist = new System.Collections.Generic.List<string>();
        
        // The files waiting in both queues, followed by those currently handed to either sender.
        // Run changes the queues under the same lock.
        lock (_lockInput)
        {
          foreach (FileData fileData in this._smallFileQueue)
          {
            filelist.Add(fileData.Name);
          }
        
          foreach (FileData fileData in _bigFileQueue)
          {
            filelist.Add(fileData.Name);
          }
        }

        if (_smallFilesSender.Inputs != null)
				{
					filelist.AddRange(_smallFilesSender.Inputs);
				}

        if (_bigFilesSender.Inputs != null)
				{
					filelist.AddRange(_bigFilesSender.Inputs);
				}
				return filelist;
      }
    }

    public DateTime LastError { get; set; }
    
    private System.Collections.Generic.List<FileData> _tempFileList = new System.Collections.Generic.List<FileData>();

		#region PropertyChange interface

		public event PropertyChangedEventHandler PropertyChanged;

		protected void OnPropertyChanged(string name)
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(name));
			}
		}

		public void SetDirs(string fileSource, string confSource)
		{
			_filesDirectory = fileSource;
			_stateDirectory = confSource;
		}

    public SendingThread SmallSendingThread
    { get { return _smallFilesSender; } }

    public SendingThread BigSendingThread
    { get { return _bigFilesSender; } }

    private readonly SendingThread _bigFilesSender = new SendingThread();
    private readonly SendingThread _smallFilesSender = new SendingThread();

	  private int _compressDelay;

    public void SetCompression(bool compress, bool multipleFileCompress, int deltaT, bool compressFast)
    {
      this.Compress = compress;
      // Multiple-file compression is only enabled when compression itself is on.
      this.MultipleFileCompression = multipleFileCompress && this.Compress;
      this.FastFileCompression = compressFast;

      // The delay is capped at 20 seconds.
      if (deltaT > 20)
      {
        LoggerManager.Log.Warning("Delay in file compression parameter to big, setting to 20s(max)");
        deltaT = 20;
      }

      this._compressDelay = deltaT;
		}

    #endregion

    #region Serveur des paquet
    [JsonConstructor]
    protected Server()
		{
			_lockInput = new object();

			DefaultValue.ApplyDefaultValues(this);
		}

	  protected Server(string fileSource, string servDir, string adr, int port)
		  :this()
		{
			UrlHost = adr;
			Port = port;
      _filesDirectory = fileSource;
      _stateDirectory = servDir;
    }

	  protected Server(string fileSource, string servDir)
		  : this()
		{
			_filesDirectory = fileSource;
			_stateDirectory = servDir;
		}

		/// <summary>
		/// Crée un nouveau serveur, le rajoutant à la liste des serveurs existants
		/// </summary>
		/// <param name="fileSource">Sous-dossier(passé à FileUploader) dans lequel on cherche les fichiers à télécharger.</param>
		/// <param name="adr">L'adresse du serveur</param>
		/// <param name="port">Le port du serveur</param>
		/// <returns>le serveur</returns>
    public static Server NewServer(string fileSource, string servDir, string adr, int port)
    {
      var toReturn = new Server(fileSource, servDir, adr, port);
      EntityContainer<Server>.Register(toReturn);
      // A server whose Guid is still empty after registration is rejected.
      if (toReturn.Guid == Guid.Empty)
      {
        throw new Exception("GUID !");
      }
      return toReturn;
    }

		/// <summary>
		/// Crée un nouveau serveur, le rajoutant à la liste des serveurs existants
		/// </summary>
		/// <param name="fileSource">Sous-dossier(passé à FileUploader) dans lequel on cherche les fichiers à télécharger.</param>
		/// <param name="servDir">Sous-dossier(passé à FileUploader) dans lequel on peut trouver des fichiers de message.</param>
		/// <returns>le serveur</returns>
    public static Server NewServer(string fileSource, string servDir)
    {
      var toReturn = new Server(fileSource, servDir);
      EntityContainer<Server>.Register(toReturn);
      if (toReturn.Guid == Guid.Empty)
      {
        throw new Exception("GUID !");
      }
      return toReturn;
    }

    /// <summary>
    /// Enregistre un fichier trouvé par le FilesUploader auprès de chaque serveur,
    /// en créant le fichier de message avec la date du fichier trouvé.
    /// </summary>
    public static void AddFileToServer(string fileName, long filesize, System.Collections.Generic.List<Server> servers)
    {
      string ufileId = Path.GetFileNameWithoutExtension(fileName);
      // The file name must end with a date in DirectoryHandler.DateFormat. A shorter name makes
      // Substring throw, and a suffix that doesn't match makes ParseExact throw, before any server
      // gets the file.
      ufileId = ufileId.Substring(ufileId.Length - DirectoryHandler.DateFormat.Length);
      var fileDate = DateTime.ParseExact(ufileId, DirectoryHandler.DateFormat, CultureInfo.InvariantCulture);
      
      foreach (Server server in servers)
      {
        // Each server is locked separately while its marker and queue entry are added.
        lock (server)
        {
          server.AddFileToServer(fileName, filesize, fileDate);
        }
      }
    }

    /// <summary>
    /// Checks every registered server. With no servers registered this returns true.
    /// </summary>
    public static bool IsFileSent(string filename)
    {
      var servers = EntityContainer<Server>.GetEntities(null);
      var result = true;
      foreach (var server in servers)
      {
        result &= server.IsSent(filename);
      }
      return result;
    }

    private readonly ICache<string, bool> _isSendCache = new Cache<string, bool>(null, false, int.MaxValue, null);

    public void MarkAsSent(string fileName)
    {
      // The cache is set before the marker is deleted, so IsSent answers true from the cache even
      // while the delete is in progress.
      _isSendCache.Set(fileName, true, true);

      // Deleting the marker is what makes IsSent true for this server after a restart. The shared
      // state becomes Sent only once every registered server has delivered the file.
      File.Delete(Path.Combine(_serverDirectory, fileName));
      if (IsFileSent(fileName))
      {
        CommunicationClass.SetFileState(fileName, FileState.Sent);
      }
    }

    public void AddFileToServer(string fileName, long filesize, DateTime fileDate)
    {

      if (ServerDirectory == null)
      {
        // This is the same path Start uses, so markers land in the same place even if Start has
        // not run yet.
        ServerDirectory = Path.Combine(_stateDirectory, Guid.ToString() ?? "");
        if (_task == null)
				{
					LoggerManager.Log.Info("ServerDirectory is null and task too ! ( on " + Guid.ToString() + " )");
				}
      }

      string messName = Path.Combine(ServerDirectory, fileName);
      // The empty marker file means "not yet sent to this server". Its last write time carries the
      // file date, which QueueFromFiles reads back to rebuild the queue after a restart.
      File.Create(messName).Close();
      File.SetLastWriteTimeUtc(messName, fileDate);
      var fileData = new FileData(Path.Combine(_filesDirectory, fileName), fileDate, filesize);
      lock (_tempFileList)
      {
        _tempFileList.Add(fileData);
      }
      _isSendCache.Set(fileName, false, false);
    }


    public bool IsSent(string fname)
    {
      bool sent;
      if (_isSendCache.IsInCache(fname))
      {
        sent = _isSendCache.Get(fname);
      }
      else
      {
        // An absent marker file counts as sent, and that result is cached from then on.
        sent = !File.Exists(Path.Combine(ServerDirectory, fname));
        _isSendCache.Set(fname, sent, false);
      }
      return sent;
    }

    private void QueueFromFiles()
    {
      var dirInfo = new DirectoryInfo(ServerDirectory);
      dirInfo.Refresh();
      foreach (var file in dirInfo.GetFiles())
      {
        var path = Path.Combine(_filesDirectory, file.Name);
        var messpath = Path.Combine(ServerDirectory, file.Name);
        if (File.Exists(path))
        {
          var date = File.GetLastWriteTimeUtc(messpath);
          var size = FileTools.GetLength(path);
          lock (_tempFileList)
          {
            _tempFileList.Add(new FileData(path, date, size));
          }
        }
      }
    }

    private void UpdateQueues()
    {
      // ReSharper disable once InvertIf
      if (_nextQueueUpdate <= DateTime.UtcNow)
      {
        // Queues are refreshed at most every 5 seconds, even though the loop wakes every 250 ms.
        _nextQueueUpdate = DateTime.UtcNow + TimeSpan.FromSeconds(5);

        System.Collections.Generic.List<FileData> _swap;
        
        // The pending list is swapped under the lock so that AddFileToServer, called from other
        // threads, is blocked only for the swap.
        lock (_tempFileList)
        {
          _swap = _tempFileList;
          _tempFileList = new System.Collections.Generic.List<FileData>();
        }
        
        if (_swap.Count > 0)
        {
          foreach (FileData fd in _swap)
          {
            if (fd.Exists())
            {
              _queuedFileList.Add(fd);
            }
            else
            {
              LoggerManager.Log.Info("Warning file " + fd.Name + " is not found !");
            }
          }

          // Only the newly arrived batch is sorted oldest first before being appended. The senders
          // take from the end, so the newest file of the last batch is sent first.
          _bigFileQueue = _bigFileQueue
            .Concat(_queuedFileList
              .Where(p => p.Size >= _bigFilesSize)
              .OrderBy(p => p.LastModification))
            .ToList();

          _smallFileQueue = _smallFileQueue
            .Concat(_queuedFileList
              .Where(p => p.Size < _bigFilesSize)
              .OrderBy(p => p.LastModification))
            .ToList();
          
          _queuedFileList.Clear();
        }
      }
    }

    private void Run(BrainTask self)
    {
      // The queues are rebuilt on every run. Earlier state comes back only from the marker files
      // read by QueueFromFiles.
      _smallFileQueue = new System.Collections.Generic.List<FileData>();
      _bigFileQueue = new System.Collections.Generic.List<FileData>();
      _queuedFileList = new System.Collections.Generic.List<FileData>();

      _nextQueueUpdate = DateTime.UtcNow;
      var delay = DateTime.UtcNow;
			QueueFromFiles();

      while (!self.WaitStop(250))
      {
        // FilesList reads the queues from other threads under the same lock.
        lock (_lockInput)
				try
				{
	        UpdateQueues();

          // Inputs is null while a sender is idle. Only then does it get a new job, so each sender
          // holds one job at a time.
          if (_bigFilesSender.Inputs == null)
			    {
				    if (_bigFileQueue.Count > 0)
				    {
							var lastId = (_bigFileQueue.Count - 1);
							_bigFilesSender.SetJob(new[] { _bigFileQueue[lastId].Name });
						    _bigFileQueue.RemoveAt(lastId);
					    }
			    }
			
		      if (_smallFilesSender.Inputs == null)
			    {
				        if (_smallFileQueue.Count > 0)
				        {
				          if (MultipleFileCompression)
				          {
				            if (DateTime.UtcNow > delay)
				            {
				              // Takes up to 512 files from the end. With 700 queued, begin is 188
				              // and limit is 512, so items 188 to 699 are taken. With 100 queued,
				              // begin is 0 and limit is 100. The reversal puts the newest first.
				              var limit = Math.Min(FilesLimit, _smallFileQueue.Count);
				              var begin = Math.Max(0, _smallFileQueue.Count - FilesLimit);
				              var fileList = _smallFileQueue.GetRange(begin, limit)
				                                            .Select(p => p.Name)
				                                            .Reverse()
				                                            .ToArray();
				              _smallFileQueue.RemoveRange(begin, limit);

				              // No new batch is started until _compressDelay seconds have passed,
				              // which lets small files accumulate into larger batches.
				              delay = DateTime.UtcNow.AddSeconds(_compressDelay);

					            _smallFilesSender.SetJob(fileList);
				            }
				          }
				          else
				          {
				            var lastId = _smallFileQueue.Count - 1;
		  
				            _smallFilesSender.SetJob(new[] { _smallFileQueue[lastId].Name });
				            _smallFileQueue.RemoveAt(lastId);
				          }
				        }
			    }
        }
        catch (Exception ex)
        {
          // Errors are logged and the loop continues, so one bad file does not stop this server.
          LoggerManager.Log.Error(ex);
        }
      }
    }

    #endregion

    public void Start()
    {
      lock (this)
      {
        EntityContainer<Server>.Register(this);
        this.ServerDirectory = Path.Combine(_stateDirectory, Guid.ToString() ?? "");

				// Re-running the setter recomputes _localHost from the current Protocol and
				// authentication status.
				RealUrl = RealUrl;

        DirectoryInfo dirInfo = new DirectoryInfo(this.ServerDirectory);
        if (!dirInfo.Exists)
        {
          dirInfo.Create();
        }

        _bigFilesSender.ServerConfig = this;
        _bigFilesSender.ServerDirectory = this.ServerDirectory;
        _bigFilesSender.FilesDirectory = _filesDirectory;
        // Each sender runs as a child of this server's task, so SetValue must be called before
        // Start.
        _bigFilesSender.SetValue(this.AddChild().GetValue());
        _bigFilesSender.GetValue().Name = "Big file sender {" + Guid.ToString() + "}";
        _bigFilesSender.Start();

        _smallFilesSender.ServerConfig = this;
        _smallFilesSender.ServerDirectory = this.ServerDirectory;
        _smallFilesSender.FilesDirectory = _filesDirectory;
        _smallFilesSender.SetValue(this.AddChild().GetValue());
        _smallFilesSender.GetValue().Name = "Small file sender {" + Guid.ToString() + "}";
        _smallFilesSender.Start();
        // Run reads the queues and senders set up above, so it is started last.
        _task.Start(() => { Run(_task); }, ThreadPriority.Normal);
      }
    }
    
    public void Stop()
    {
      // Once unregistered, this server is no longer consulted by IsFileSent.
      EntityContainer<Server>.UnRegister(this);
      _task.Stop();
      _bigFilesSender.Stop();
      _smallFilesSender.Stop();
    }
    
    public BrainTask GetValue()
    {
      return _task.GetValue();
    }

    public void SetValue(BrainTask val)
    {
      _task = val;
			_task.Name = "Server " + this.UrlHost + ":" + Port.ToString() + "{" + this.Guid.ToString() + "}";
    }

    public ITreeNode<BrainTask> AddChild()
    {      
      return _task.AddChild();
    }

    public System.Collections.Generic.List<ITreeNode<BrainTask>> GetChilds()
    {
      return _task.GetChilds();
    }

    public ITreeNode<BrainTask> GetParent()
    {
      return _task.GetParent();
    }

    protected virtual void Dispose(bool disposing)
    {
      // Only the credentials are released here.
      if (_credentials != null)
      {
        _credentials.Dispose();
      }
      _credentials = null;
    }

    public void Dispose()
    {
      // Ne changez pas ce code. Placez le code de nettoyage dans la méthode Dispose(bool disposing), située plus haut.
      Dispose(true);
      GC.SuppressFinalize(this);
    }

  }
}
