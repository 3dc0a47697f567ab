/*
 * Keeps the incoming and cache directories for a list of DirectoryHandler objects, passes these
 * paths to each handler, and deletes incoming files that Server reports as sent once they are
 * older than FileLifeLength. SetValue must attach a BrainTask node before Start, Stop or any tree
 * method is used, since they all go through _task. Start launches a child task that runs Run,
 * which calls CleanupFiles at most once a minute. It then gives each handler its own child node of
 * the same task and starts it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading;
using Com.Evdanor.Evdanor_transfer.Logging;
using Com.Evdanor.Evdanor_transfer.Core.Upload;
using Com.Evdanor.Evdanor_transfer.Core.InterProcess;
using Com.Evdanor.Evdanor_transfer.Utils;
using Com.Evdanor.Evdanor_transfer.Utils.Task;
using Newtonsoft.Json;
using Com.Evdanor.Evdanor_transfer.Core.Files;

namespace Com.Evdanor.Evdanor_transfer.Core.Download
{
    /// <summary>
    /// Only members marked JsonProperty are serialized, so the task nodes and timing fields are
    /// built at run time rather than loaded from configuration.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class FilesDownloader : IRunnable, ITreeNode<BrainTask>, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(String name)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if(handler != null) handler(this, new PropertyChangedEventArgs(name));
        }

        private String _configDirectory;
        private String _fileDirectory;
        private List<DirectoryHandler> _dirs;
        /// <summary>
        /// Run polls every second but only starts a cleanup pass once this one-minute gap has
        /// passed.
        /// </summary>
        private readonly TimeSpan _deleterUpdateDelay = new TimeSpan(0,1,0);
        /// <summary>
        /// Starts at DateTime.MinValue, so the first loop pass in Run cleans up immediately.
        /// </summary>
        private DateTime _nextUpdate;

        /// <summary>
        /// Age, counted from a file's last write time, after which a sent file may be deleted;
        /// defaults to 24 hours.
        /// </summary>
        private TimeSpan _fileLifeLength = new TimeSpan(24,0,0);

        private BrainTask _task;
        private BrainTask _cleanTask;

        [JsonProperty("ConfigDirectory")]
        [System.ComponentModel.DefaultValue("data\\cache\\")]
        public String ConfigDirectory
        {
            get
            {
                return _configDirectory;
            }

            set
            {
                // A null value is ignored so the current path stays; a path that cannot be created
                // is still stored, and the failure is only logged.
                if(value == null) return;
                _configDirectory = value;
                OnPropertyChanged("ConfigDirectory");
                try
                {
                    FileTools.MakeDirectory(value);
                }
                catch(Exception e)
                {
                    LoggerManager.Log.Error(e);
                }
            }
        }

        [JsonProperty("SourceDirectory")]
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
                    LoggerManager.Log.Error(e);
                }
            }
        }

        [JsonProperty("Handlers")]
        public List<DirectoryHandler> DirList
        {
            get
            {
                return _dirs;
            }
            set
            {
                // Ignoring null keeps the list non-null for BuildFileList, Start and Stop, which
                // iterate it without checks.
                if(value == null) return;
                _dirs = value;
                OnPropertyChanged("DirList");
            }
        }

        [JsonProperty("FileLife")]
        public TimeSpan FileLifeLength
        {
            get
            {
                return _fileLifeLength;
            }
            set
            {
                _fileLifeLength = value;
                OnPropertyChanged("FileLifeLength");
            }
        }

        [JsonConstructor]
        public FilesDownloader()
        {
            // This constructor only creates the handler list; ConfigDirectory and FileDirectory
            // stay null until deserialization assigns them.
            _dirs = new List<DirectoryHandler>();
        }

        public FilesDownloader(String execDir, String dataDir)
        {
            DefaultValue.ApplyDefaultValues(this);
            // For example, a dataDir of C:\app\data yields C:\app\data\cache\ here and
            // C:\app\data\incoming\ below; going through the properties also creates both
            // directories.
            ConfigDirectory = Path.Combine(dataDir, "cache\\");
            FileDirectory = Path.Combine(dataDir, "incoming\\");

            _dirs = new List<DirectoryHandler>();
        }
       
        //builds the file list from every directory handler
        public void BuildFileList(String filterFile, List<BtFiles> files)
        {
            // Every handler appends to the same files list, so the result holds each handler's
            // entries in DirList order.
            foreach(DirectoryHandler dir in DirList)
            {
                dir.BuildFileList(filterFile,files);
            }
        }

        //create a directory handler
        public DirectoryHandler CreateDirectoryHandler(String dir)
        {
            DirectoryHandler d = new DirectoryHandler(dir, ConfigDirectory, FileDirectory);
            AddDirectoryHandler(d);
            return d;
        }

        //adds a directory handler, for BuildFileList
        public void AddDirectoryHandler(DirectoryHandler n)
        {
            DirList.Add(n);
            // A handler added here writes into the current FileDirectory; Start assigns it again,
            // so a later change of the property still reaches the handler.
            n.OutputDir = FileDirectory;
        }

        public void RemoveDirectoryHandler(DirectoryHandler n)
        {
            // The handler is stopped before removal, because once it is out of DirList, Stop on
            // the downloader no longer reaches it.
            n.Stop();
            DirList.Remove(n);
        }

        //remove files that have been sent to the dispatch for a longer time
        public void CleanupFiles()
        {
            // The directory is created if absent, so GetFiles does not fail on a first run.
            var folder = new DirectoryInfo(FileDirectory);
            if (!folder.Exists)
            {
                folder.Create();
            }

            folder.Refresh();

            var date = DateTime.UtcNow;
            foreach (var file in folder.GetFiles())
            {
                // A file is removed only if its name does not start with a dot, its last write
                // plus FileLifeLength lies before now, and Server reports it as sent; with the
                // 24-hour default, a file last written at 10:00 UTC becomes eligible after 10:00
                // UTC the next day.
                if (file.Name[0] != '.' && file.LastWriteTimeUtc + FileLifeLength < date && Server.IsFileSent(file.Name)) //file is too old
                {
                    file.Delete();
                    // The state update follows the delete, so if Delete throws it is skipped and
                    // the exception ends the whole pass.
                    CommunicationClass.SetFileState(file.Name, FileState.Removed);
                }
            }
        }

        public void Run(BrainTask self)
        {
            while (!self.IsStop())
            {
                try
                {
                    if(DateTime.UtcNow > _nextUpdate)
                    {
                        // The next time is set before cleaning, so a pass that fails still waits a
                        // full minute before the next try.
                        _nextUpdate = DateTime.UtcNow + _deleterUpdateDelay;
                        try
                        {
                            CleanupFiles();
                        }
                        catch(Exception e)
                        {
                            LoggerManager.Log.Error(e); //We must catch Exceptions, or else the deleter will stop !
                        }
                    }

                    self.Wait(1000);
                }
                catch(Exception e)
                {
                    LoggerManager.Log.Error(e);
                    // Exceptions outside the cleanup, such as from Wait, are logged and rethrown,
                    // which ends the loop and the cleaner task.
                    throw;
                }
            }
        }

        public void Start()
        {
            _cleanTask = _task.AddBrainTask("Old files remover");
            _cleanTask.Start(() => { Run(_cleanTask); }, ThreadPriority.Normal);
            foreach(DirectoryHandler handler in DirList)
            {
                handler.OutputDir = FileDirectory;
                handler.ConfigDir = ConfigDirectory;
                // Each handler gets a new child node under this downloader's task before it is
                // started.
                handler.SetValue(AddChild().GetValue());

                try
                {
                    handler.Start();
                }
                catch(Exception e)
                {
                    // A handler that fails to start is logged and skipped, and the remaining
                    // handlers are still started.
                    LoggerManager.Log.Info(e.Message);
                }
            }
        }

        public void Stop()
        {
            _task.Stop();
           
            foreach(DirectoryHandler handler in DirList)
            {
                try
                {
                    handler.Stop();
                }
                catch(Exception e)
                {
                    // Each handler's failure is logged on its own, so one handler that throws does
                    // not keep the others from stopping.
                    LoggerManager.Log.Info(e.Message);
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
            _task.Name = "File Downloader";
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
