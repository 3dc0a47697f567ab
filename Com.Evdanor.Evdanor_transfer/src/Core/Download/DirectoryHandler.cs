namespace Com.Evdanor.Evdanor_transfer.Core.Download
{
    using Com.Evdanor
        .Evdanor_transfer.Account;
    using Com.Evdanor
        .Evdanor_transfer.Core.Files;
    using Com.Evdanor
        .Evdanor_transfer.Core.InterProcess;
    using Com.Evdanor
        .Evdanor_transfer.Core.Upload;
    using Com.Evdanor
        .Evdanor_transfer.Logging;
    using Com.Evdanor
        .Evdanor_transfer.Utils;
    using Com.Evdanor
        .Evdanor_transfer.Utils.Task;
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.IO;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.Security.Cryptography;

    /// <summary>
    /// Class that process file from a directory.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class DirectoryHandler : Entity, IRunnable, ITreeNode<BrainTask>, INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// DirPrefix is cut to MaxPrefixSize - 1, that is at most 63 characters.
        /// </summary>
        private const int MaxPrefixSize = 64;
        private const char ReplacingSeparatorChar = '_';

        /// <summary>
        /// A event that is launched when a property is changed
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string name)
        {
            // The handler is copied first so that an unsubscribe between the check and the call
            // cannot cause a null call.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }

        #region Attributes

        private DocType _type;

        /// <summary>
        /// Add a prefix to the directory file in order to diferentiate file comming for different directory.
        /// </summary>
        private string _directoryPrefix;

        /// <summary>
        /// Wildcard used to filter files
        /// </summary>
        private string _fileIncludeWildcard;

        /// <summary>
        /// Wildcard used to filter out files
        /// </summary>
        private string _fileExcludeWildcard;

        /// <summary>
        /// Path to the (recursiv) directory that need to be watched, can be an UNC path.
        /// </summary>
        private string _directory;

        /// <summary>
        /// Path to the directory where files collected are stored.
        /// </summary>
        private string _outputDir;

        /// <summary>
        /// Path to the directory where config files are stored.
        /// </summary>
        private string _configDir;

        /// <summary>
        /// Is the directory to read files in a recursive manner ?
        /// </summary>
        private bool _isRecursiv;

        /// <summary>
        /// Add to transfered file a prefix that mimic the local file path (or not).
        /// </summary>
        private bool _isPathLocal;

        /// <summary>
        /// Copy instead of file cutting.
        /// </summary>
        private bool _isCopy;

        /// <summary>
        /// Time when the directory was last updated
        /// </summary>
        private DateTime _lastUpdate;

        /// <summary>
        /// Windows Credentials to be used to transfer all files from a network directory.
        /// Path the windows credential for an UNC directory.
        /// </summary>
        private SecuredCredentials _credential;

        /// <summary>
        /// Time to wait before two directory refresh (seconds).
        /// </summary>
        private TimeSpan _updateDelay;

        /// <summary>
        /// Index of the last character used to make the local path relative.
        /// </summary>
        private int _lastCharForLocal;

        /// <summary>
        /// Guid of the server the files will be pushed to.
        /// </summary>
        private List<Guid> _serversId;

        /// <summary>
        /// List of parsed directories.
        /// </summary>
        private List<DirectoryInfo> _dirs;

        /// <summary>
        /// Cache for network share data.
        /// </summary>
        private DateTime _nextCachUpdate;

        /// <summary>
        /// Maximum file size that will be transfered.
        /// </summary>
        internal static long MaxFileSize = 2147483648; // 2GB

        /// <summary>
        /// Time the directory is erased from bt transfer memory and reused.
        /// </summary>
        private static int _cacheLife = 3;

        /// <summary>
        /// List of linked BrainTransfer servers.
        /// </summary>
        private List<Server> _serverList;

        /// <summary>
        /// Interval between two file status check.
        /// </summary>
        private TimeSpan _checkDelay;

        /// <summary>
        /// Time before a file is deleted from bt directory.
        /// </summary>
        private TimeSpan _dataLifespan;

        /// <summary>
        /// Task running this directory handler.
        /// </summary>
        private BrainTask _task;

        /// <summary>
        /// Memory of transfered files.
        /// </summary>
        private ICache<string, FileData> _cachedFiles = new Cache<string, FileData>();

        /// <summary>
        /// Times are formatted with second resolution and in sortable order.
        /// </summary>
        internal static string DateFormat = "yyyyMMdd_HHmmss";

        #endregion Attributes

        #region Encapsuled Attributes

        /// <summary>
        /// Use it to decide if you want to copy the file or move it one transfer.
        /// </summary>
        [JsonProperty("isCopy")]
        [DefaultValue(false)]
        public bool IsCopy
        {
            get
            {
                return _isCopy;
            }
            set
            {
                _isCopy = value;
                OnPropertyChanged("IsCopy");
            }
        }

        /// <summary>
        /// Add to transfered file a prefix that mimic the local file path (or not).
        /// </summary>
        [JsonProperty("AddLocalPath")]
        [DefaultValue(true)]
        public bool IncludeRelativePath
        {
            get
            {
                return _isPathLocal;
            }
            set
            {
                _isPathLocal = value;
                OnPropertyChanged("IncludeRelativePath");
            }
        }

        /// <summary>
        /// Enable or disable the recursive file
        /// </summary>
        [JsonProperty("isRecursiv")]
        [DefaultValue(false)]
        public bool IsRecursiv
        {
            get
            {
                return _isRecursiv;
            }
            set
            {
                _isRecursiv = value;
                OnPropertyChanged("IsRecursiv");
            }
        }

        /// <summary>
        /// Add a prefix to the directory file in order to diferentiate file comming for different directory.
        /// </summary>
        [JsonProperty("DirectoryPathPrefix")]
        [DefaultValue("")]
        public string DirPrefix
        {
            get
            {
                return _directoryPrefix;
            }
            set
            {
                if (value != null)
                {
                    // Null is ignored and keeps the previous prefix.
                    _directoryPrefix = value.Substring(0, Math.Min(value.Length, DirectoryHandler.MaxPrefixSize - 1));
                    OnPropertyChanged("DirPrefix");
                }
            }
        }

        /// <summary>
        /// Encapsulation of the _directory member.
        /// </summary>
        [JsonProperty("SourceDirectory")]
        public string Source
        {
            get
            {
                return _directory;
            }
            set
            {
                if (null != value)
                {
                    // '/' is normalized to '\', so "//server/share" is seen as a UNC path in the
                    // test below.
                    _directory = value.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);

                    // Paths of two characters or fewer keep any trailing separator, leave Type
                    // unchanged and raise no change event.
                    if (_directory.Length > 2)
                    {
                        // Remove slash at the end
                        if (_directory[_directory.Length - 1] == Path.DirectorySeparatorChar)
                        {
                            _directory = _directory.Substring(0, _directory.Length - 1);
                        }
                        OnPropertyChanged("Source");

                        //auto config
                        if (_directory[0] == _directory[1])
                        {
                            Type = DocType.Networked;
                        }
                        else
                        {
                            Type = DocType.Local;
                        }
                    }
                    // The local start index is recomputed for every non-null value, short ones
                    // included.
                    _lastCharForLocal = _directory.GetLocalPathStart();
                }
            }
        }

        /// <summary>
        /// Wildcard used to filter files
        /// </summary>
        [JsonProperty("FileIncludingWildcard")]
        [DefaultValue("*.*")]
        public string FileIncludeWildcard
        {
            get
            {
                return _fileIncludeWildcard;
            }
            set
            {
                _fileIncludeWildcard = value;
                OnPropertyChanged("FileIncludeWildcard");
                if (null != value)
                {
                    _fileIncludeWildcard = value;
                }
            }
        }

        /// <summary>
        /// Wildcard used to filter out files
        /// </summary>
        [JsonProperty("FileExcludingWildcard")]
        [DefaultValue(".*|~*|*.tmp")]
        public string FileExcludeWildcard
        {
            get
            {
                return _fileExcludeWildcard;
            }
            set
            {
                _fileExcludeWildcard = value;
                OnPropertyChanged("FileExcludeWildcard");
                if (null != value)
                {
                    _fileExcludeWildcard = value;
                }
            }
        }

        /// <summary>
        /// Encapsulation of the _credential member
        /// </summary>
        [JsonProperty("Credentials")]
        public SecuredCredentials Credentials
        {
            get
            {
                if (_credential is null)
                    _credential = new SecuredCredentials("", "", "");
                return _credential;
            }
            set
            {
                _credential = value;
                OnPropertyChanged("Credentials");
            }
        }

        /// <summary>
        /// Encapsulation of the _serverId member
        /// </summary>
        [JsonProperty("ServerList")]
        public List<Guid> ServerIdList
        {
            get
            {
                return _serversId;
            }
            set
            {
                _serversId = value;
            }
        }

        /// <summary>
        /// Encapsulation of the _updateDelay member
        /// </summary>
        [JsonProperty("UpdateDelay")]
        public TimeSpan UpdateDelay
        {
            get
            {
                return _updateDelay;
            }
            set
            {
                _updateDelay = value;
                // UpdateDelay is never shorter than ModificationScanDelay. Note that the
                // ModificationScanDelay setter in turn caps itself at UpdateDelay.
                if (ModificationScanDelay > value)
                {
                    _updateDelay = ModificationScanDelay;
                }
                OnPropertyChanged("UpdateDelay");
            }
        }

        /// <summary>
        /// Encapsulation of the _checkDelay member
        /// </summary>
        [JsonProperty("ModificationScanDelay")]
        public TimeSpan ModificationScanDelay
        {
            get
            {
                return _checkDelay;
            }
            set
            {
                _checkDelay = value;
                int shareCacheDelay = 0;
                // Only non-local sources read the system's shared-directory cache delay, in
                // seconds. Local sources use 0, which never raises the delay.
                if (Type != DocType.Local)
                {
                    shareCacheDelay = RegistryHelper.GetMaxCacheDelay();
                }

                // The stability delay is raised to at least the share cache delay, so a cached,
                // stale size or time is not taken as stable.
                if (shareCacheDelay > _checkDelay.TotalSeconds)
                {
                    _checkDelay = new TimeSpan(0, 0, shareCacheDelay);
                    LoggerManager.Log.Info("Windows settings : shared directory cache delay is greater than file stability delay.");
                }
                // The cap at UpdateDelay is applied last and wins over the registry floor. For
                // example, a registry delay of 20 s with an UpdateDelay of 10 s gives 10 s.
                if (_checkDelay > UpdateDelay)
                {
                    _checkDelay = UpdateDelay;
                }
                OnPropertyChanged("ModificationScanDelay");
            }
        }

        /// <summary>
        /// Encapsulation of the _dataLifespan member
        /// </summary>
        [JsonProperty("DataLifespan")]
        public TimeSpan DataLifespan
        {
            get
            {
                return _dataLifespan;
            }
            set
            {
                _dataLifespan = value;
                OnPropertyChanged("DataLifespan");
            }
        }

        /// <summary>
        /// Encapsulation of the _type member
        /// </summary>
        [DefaultValue(DocType.Local)]
        public DocType Type
        {
            get
            {
                return _type;
            }
            set
            {
                _type = value;
                // Re-running the setter applies the registry floor that matches the new Type.
                ModificationScanDelay = ModificationScanDelay;
            }
        }

        /// <summary>
        /// Encapsulation of the _configDir member
        /// </summary>
        [DefaultValue(@"data\cache\")]
        public string ConfigDir
        {
            get
            {
                return _configDir;
            }
            set
            {
                if (null != value)
                {
                    _configDir = value;
                }
                OnPropertyChanged("ConfigDir");
            }
        }

        /// <summary>
        /// Encapsulation of the _outputDir member
        /// </summary>
        [DefaultValue(@"data\incoming\")]
        public string OutputDir
        {
            get
            {
                return _outputDir;
            }
            set
            {
                if (null != value)
                {
                    _outputDir = value;
                }
                OnPropertyChanged("OutputDir");
            }
        }

        #endregion Encapsuled Attributes

        /// <summary>
        /// Initialize values (Only called by constructors)
        /// </summary>
        /// <param name="src">Path to the (recursiv) directory that need to be watched, can be an UNC path.</param>
        /// <param name="conf">Path to the directory where config files are stored.</param>
        /// <param name="dest">Path to the directory where files collected are stored.</param>
        private void InitValue(string src, string conf, string dest)
        {
            // The defaults are applied first, and the assignments below override them. Source must
            // be set after OutputDir and ConfigDir because its setter also sets Type and the scan
            // delay.
            this.ApplyDefaultValues();
            OutputDir = dest;
            ConfigDir = conf;
            Source = src;
            // These defaults of 10 s, 3 s and 30 days are written to the fields directly, so the
            // setters' clamping and registry lookup do not run for them.
            _updateDelay = new TimeSpan(0, 0, 10);
            _checkDelay = new TimeSpan(0, 0, 3);
            _dataLifespan = new TimeSpan(30, 0, 0, 0);

            // Force update.
            _lastUpdate = DateTime.Now.AddMonths(-1).ToUniversalTime();
            _credential = null;
            _dirs = new List<DirectoryInfo>();
            _nextCachUpdate = DateTime.UtcNow;
            _serverList = new List<Server>();
            _serversId = null;
            _directoryPrefix = "";
        }

        /// <summary>
        /// This constructor, used for deserialization, does not register the instance; Start
        /// registers it.
        /// </summary>
        [JsonConstructor]
        public DirectoryHandler()
        {
            InitValue("", null, "");
        }

        /// <summary>
        /// Constructor of the directory handler
        /// </summary>
        /// <param name="src">Path to the (recursiv) directory that need to be watched, can be an UNC path</param>
        /// <param name="dest">Path to the directory where files collected are stored</param>
        public DirectoryHandler(string src, string
            dest) : this(src, null, dest)
        {
        }

        /// <summary>
        ///Constructor of the directory handler
        ///</summary>
        ///<param name="src">Path to the (recursiv) directory that need to be watched, can be an UNC path</param>
        ///<param name="configDir">Path to the directory where files collected are stored, (that don't change if the computer is restarted.</param>
        /// <param name="outputDir">Path to the directory where files collected are stored.</param>
        public DirectoryHandler(string src, string configDir, string outputDir)
        {
            InitValue(src, configDir, outputDir);
            EntityContainer<DirectoryHandler>.Register(this);
        }

        /// <summary>
        /// Tell if a directory must be updated (It's been some time since previous processing).
        /// </summary>
        /// <returns>true if a directory must be updated.</returns>
        public bool NeedsUpdate()
        {
            // The comparison uses UTC, matching the value stored in GatherFiles.
            return _lastUpdate + UpdateDelay < DateTime.UtcNow;
        }

        /// <summary>
        /// Save the current fileinfo into a filedata that can be used later.
        /// </summary>
        /// <param name="file">The file that is removed</param>
        public FileData SaveFileInfo(FileInfo file)
        {
            return new FileData(GetHostFilename(file), file.LastWriteTimeUtc, file.Length);
        }

        /// <summary>
        /// Transform an array of files info into a more accessible format.
        /// </summary>
        /// <param name="files">Original collection of file info</param>
        /// <returns>The FileData collection.</returns>
        public FileData[] SaveFileInfo(FileInfo[] files)
        {
            // The result keeps the same order and indices as the input; GatherFilesConnected pairs
            // datas[i] with files[i].
            FileData[] data = new FileData[files.Length];
            int i = 0;
            foreach (FileInfo file in files)
            {
                data[i] = this.SaveFileInfo(file);
                i++;
            }
            return data;
        }

        /// <summary>
        /// Given a file name, return the name of the file after its been treaten (rename, shortened if it is too long...)
        /// </summary>
        /// <param name="file">Name of the file</param>
        /// <returns>The file's name output</returns>
        public string GetHostFilename(FileInfo file)
        {
            string retPrefix = "";

            if (this.IncludeRelativePath)
            {
                if (null == file.Directory)
                {
                    throw new DirectoryNotFoundException("Can not get the host name of a file that is not in a directory !");
                }

                string relPath = file.Directory.FullName + Path.DirectorySeparatorChar;

                // If the directory path is no longer than the local start index, there is no
                // relative part and the prefix stays empty.
                if (_lastCharForLocal < relPath.Length)
                {
                    relPath = relPath.Substring(_lastCharForLocal);
                    if (relPath[0] == Path.DirectorySeparatorChar)
                    {
                        relPath = relPath.Substring(1);
                    }
                }
                else
                {
                    relPath = "";
                }

                // Both separators and dots become '_', so folders "a.b" and "a_b" produce the same
                // prefix. GetDirs warns about such name pairs.
                retPrefix = relPath.
                    Replace(Path.DirectorySeparatorChar, DirectoryHandler.ReplacingSeparatorChar).
                    Replace('.', DirectoryHandler.ReplacingSeparatorChar); // Remove file extension otherwise it look weird
            }

            if (this.DirPrefix != "")
            {
                retPrefix = this.DirPrefix + "_" + retPrefix;
            }

            // Example: with relative path "a.b\" left after _lastCharForLocal, DirPrefix "P" and
            // file "x.y.txt", the result is "P_a_b_x_y_" + write time in DateFormat + ".txt". Two
            // writes to the same file within one second give the same name.
            return retPrefix
                + Path.GetFileNameWithoutExtension(file.Name).Replace('.', '_')
                + "_" + file.LastWriteTimeUtc.ToString(DirectoryHandler.DateFormat)
                + file.Extension;
        }

        /// <summary>
        /// Move the file to the output directory.
        /// </summary>
        /// <param name="file">The file to move.</param>
        /// <returns>The output filename of the transfered file.</returns>
        private string TransferFileOnHost(FileInfo file)
        {
            string subFilePath = GetHostFilename(file);
            MoveFiles(file, subFilePath);

            return subFilePath;
        }

        private void MoveFiles(FileInfo file, string outputName)
        {
            if (!file.Exists)
            {
                throw new FileNotFoundException("File not valid", file.FullName);
            }

            bool copy = this.IsCopy;
            string sourcePath = file.FullName;
            // Moving needs write access to the source, so a read-only file is copied and left in
            // place instead.
            if (!copy && file.IsReadOnly) // File.Move requires write access on the file !
            {
                LoggerManager.Log.Info("Trying to move a read-only file '" + file.Name + "', we will be using copy instead :)");
                copy = true;
            }

            if (!copy)
            {
                try
                {
                    // upon delete the file is set tmp in order to dont wake up the dircheck worker.
                    FileTools.RemoveFile(Path.Combine(file.Directory.FullName, GetTempName(file.Name)));
                    // The source is first renamed inside its own folder to a name starting with
                    // '.', which the default exclude pattern ".*" matches, so the scan does not
                    // pick it up again. For example, "report.csv" becomes ".report.csv.b3temp".
                    // Any leftover file with that name is removed first so the rename can succeed.
                    file.MoveTo(Path.Combine(file.Directory.FullName, GetTempName(file.Name)));
                }
                catch (Exception e)
                {
                    // If the rename fails, the source is left where it is and only copied.
                    copy = true;
                    LoggerManager.Log.Info(
                        "Write file access denied during a cut/paste operation, switching to copy/paste instead !\r\n" +
                        e.Message);
                }
            }

            // We move files in a temp directory since its faster
            string tmp = Path.Combine(OutputDir, GetTempName(outputName));
            // The data is written under a dot-prefixed temporary name in OutputDir and given its
            // final name only once the copy is complete. Readers of the output folder therefore
            // never see a partial file under the final name.
            try
            {
                file.CopyTo(tmp, true);

                // We rename the file (quick operation since in the same drive)
                string outNamePath = Path.Combine(OutputDir, outputName);
                FileTools.RenameFile(tmp, outNamePath, true);
                File.SetAttributes(outNamePath, FileAttributes.Normal);
                // The output file's write time becomes the moment of transfer; ConvertToBtFiles
                // reports this time alongside the source time.
                File.SetLastWriteTimeUtc(outNamePath, DateTime.UtcNow);

                // We say this file can be sent to the target server if any.
                Server.AddFileToServer(outputName, file.Length, _serverList);
            }
            catch (Exception)
            {
                // A moved source gets its name back, so the next scan takes it again.
                if (!copy)
                    file.MoveTo(sourcePath);
                throw;
            }

            // The source is deleted only after the copy, rename and queueing have all succeeded.
            if (!copy)
                file.Delete();
        }

        private string GetTempName(string fileName)
        {
            return '.' + fileName + ".b3temp";
        }

        /// <summary>
        /// Check if the source/in/out directories are all valid.
        /// </summary>
        /// <exception cref="InvalidOperationException"> Thrown when the source or output directory is not valid.</exception>
        private void CheckDirs()
        {
            // Source must contain at least one directory separator.
            if (null == Source || !Source.Contains(Path.DirectorySeparatorChar))
                throw new InvalidOperationException("Source directory is not valid !");

            // Create the output directory if it doesn't exist.
            if (null == OutputDir)
                throw new InvalidOperationException("Output directory is not valid !");

            // A missing output folder is created, including any missing parents.
            if (!new DirectoryInfo(OutputDir).Exists)
                Directory.CreateDirectory(OutputDir);
        }

        /// <summary>
        /// Check if a file name is processed by this directory given include/exclude sets.
        /// </summary>
        /// <param name="name">Name of the file.</param>
        /// <returns>True if it is processed false elsewhere.</returns>
        public bool IsFileNameValid(string name)
        {
            return (WildcardFiles.CheckWildcard(FileIncludeWildcard, name) && !WildcardFiles.CheckWildcard(FileExcludeWildcard, name));
        }

        /// <summary>
        /// Get all the directories
        /// </summary>
        /// <returns>a list of directories that were retrieved</returns>
        private List<DirectoryInfo> GetDirs()
        {
            List<DirectoryInfo> dirMatchingList = new List<DirectoryInfo>();

            // A path without wildcards is listed directly, and errors are logged with an empty or
            // partial list kept. A path with wildcards is resolved by GetDynamicDirs, whose
            // exceptions are not caught here.
            if (FileTools.IsStatic(Source))
            {
                try
                {
                    AddDirs(Source, dirMatchingList);
                }
                catch (Exception e)
                {
                    LoggerManager.Log.Error(e);
                }
            }
            else
            {
                dirMatchingList = GetDynamicDirs(Source);
            }

            // List all recovered directories.
            Cache<string, int> dirsPaths = new Cache<string, int>();
            foreach (DirectoryInfo dir in dirMatchingList)
            {
                // Thanks to the algorithm, there may be some duplicates.
                string ndn = dir.Name.Replace('.', ReplacingSeparatorChar);

                // Directory names are counted after mapping '.' to '_', because output names treat
                // the two as equal.
                dirsPaths.Set(ndn, dirsPaths.Get(ndn) + 1);
            }

            foreach (KeyValuePair<string, int> key in dirsPaths.GetPairs())
            {
                if (key.Value > 1)
                    LoggerManager.Log.Info("Directory : " + key.Key + " path is similar to an other directory ('.' and '_' are internally equal). This may cause collision !");
            }

            return dirMatchingList;
        }

        /// <summary>
        /// Get the files contained in a directory using complex regex directory description (i.e : "C:\dir1\dir2\dir*\*3*\dir4" )
        /// </summary>
        /// <param name="dirName">The directory name.</param>
        /// <returns>The list of file.</returns>
        private List<DirectoryInfo> GetDynamicDirs(string dirName)
        {
            // A trailing separator is added so that every segment, the last one included, ends
            // with a separator. Once all segments are consumed, IndexOf returns -1.
            dirName = dirName + Path.DirectorySeparatorChar;
            List<DirectoryInfo> dirList = new List<DirectoryInfo>();
            Stack<string> fullPath = new Stack<string>();

            // The path is split at the local start index into a resolved root and the part still
            // to resolve, which may contain wildcards.
            int endPos = _lastCharForLocal;

            string reqPath = dirName.Substring(0, endPos);
            string comPath = dirName.Substring(endPos);

            // The stack holds pairs: the resolved path is pushed first and the remaining pattern
            // second, so they are popped in reverse order. Every push below must keep this
            // pairing.
            fullPath.Push(reqPath);
            fullPath.Push(comPath);

            while (fullPath.Count > 0)
            {
                comPath = fullPath.Pop();
                reqPath = fullPath.Pop();

                int nextDirLength = comPath.IndexOf(Path.DirectorySeparatorChar);
                if (-1 == nextDirLength) // No more sub directory to resolve.
                {
                    AddDirs(reqPath, dirList);
                    continue;
                }

                string currWildDir = comPath.Substring(0, nextDirLength);
                string nextPath = comPath.Substring(nextDirLength + 1);

                // Each segment with a wildcard branches into every matching subfolder. A plain
                // segment is appended as it is, without checking that it exists.
                if (WildcardFiles.ContainWildcard(currWildDir))
                {
                    DirectoryInfo norDir = new DirectoryInfo(reqPath);
                    // GetDirectories throws if the resolved path does not exist. The exception is
                    // not caught here.
                    DirectoryInfo[] dirInfos = norDir.GetDirectories();
                    foreach (DirectoryInfo currDir in dirInfos)
                    {
                        if (!WildcardFiles.CheckWildcard(currWildDir, currDir.Name))
                            continue;
                        string subPath = Path.Combine(reqPath, currDir.Name);
                        fullPath.Push(subPath);
                        fullPath.Push(nextPath);
                    }
                }
                else
                {
                    string subPath = Path.Combine(reqPath, currWildDir);
                    fullPath.Push(subPath);
                    fullPath.Push(nextPath);
                    continue;
                }
            }
            return dirList;
        }

        /// <summary>
        /// Adds all sub directories of given dir in the list given, yet don't check wildcards.
        /// </summary>
        /// <param name="dirName">The directory to check subdirectories from.</param>
        /// <param name="list">The output list to fill.</param>
        private void AddDirs(string dirName, List<DirectoryInfo> list)
        {
            DirectoryInfo dirs;
            Stack<DirectoryInfo> toParse = new Stack<DirectoryInfo>();

            dirs = new DirectoryInfo(dirName);
            toParse.Push(dirs);
            // The root is always included. Subfolders are added only when IsRecursiv is set.
            list.Add(dirs);
            while (toParse.Count > 0)
            {
                dirs = toParse.Pop();

                if (IsRecursiv)
                {
                    try
                    {
                        DirectoryInfo[] subDirs = dirs.GetDirectories();
                        list.AddRange(subDirs);
                        foreach (DirectoryInfo subDir in subDirs)
                        {
                            toParse.Push(subDir);
                        }
                    }
                    catch (Exception e)
                    {
                        LoggerManager.Log.Error(e);
                    }
                }
            }
        }

        /// <summary>
        /// Obtain the files that are not in the host cache (aka already seen).
        /// </summary>
        /// <returns>The list of file that are new.</returns>
        private List<FileInfo> GetInDirs()
        {
            // The folder list is rebuilt when it is empty or after _cacheLife update delays. With
            // the defaults that is 3 × 10 s = 30 s. An empty result forces a rebuild on every
            // scan.
            if (_dirs.Count == 0 || DateTime.UtcNow > _nextCachUpdate)
            {
                _dirs = GetDirs();
                _nextCachUpdate = DateTime.UtcNow;
                for (int i = 0; i < _cacheLife; i++)
                {
                    _nextCachUpdate += this._updateDelay;
                }
            }

            List<FileInfo> files = new List<FileInfo>();

            foreach (DirectoryInfo dir in this._dirs)
            {
                // Refresh is needed because DirectoryInfo keeps Exists from when it was created;
                // folders deleted since then are skipped.
                dir.Refresh();
                if (!dir.Exists)
                    continue;

                FileInfo[] inFiles = dir.GetFiles();
                foreach (FileInfo inFile in inFiles)
                {
                    try
                    {
                        //dispatch
                        if (this.IsFileNameValid(inFile.Name) && !this.IsOnHost(inFile))
                        {
                            files.Add(inFile);
                        }
                    }
                    catch (Exception e)
                    {
                        Exception newE = new Exception("Could not process file : " + inFile.Name + "\r\n", e);
                        LoggerManager.Log.Write(LoggerLevel.Info, newE);
                    }
                }
            }
            return files;
        }

        /// <summary>
        /// Converts the given file data into contextual information about the local file.
        /// </summary>
        /// <param name="file">File information that was pushed to the target server.</param>
        /// <returns>The contextual file information.</returns>
        private BtFiles ConvertToBtFiles(FileData file)
        {
            // The status reflects the output folder. If the file exists and is not yet sent, it is
            // Waiting; if it was sent, it is Sent. If the output file is gone, it is Removed, and
            // both times are the source time.
            string rawName = file.Name;
            string output = Path.Combine(OutputDir, rawName);

            if (File.Exists(output))
            {
                if (!Server.IsFileSent(rawName))
                {
                    return new BtFiles(
                        rawName,
                        FileState.Waiting,
                        file.LastModification,
                        File.GetLastWriteTimeUtc(output)
                    );
                }
                else
                {
                    return new BtFiles(
                        rawName,
                        FileState.Sent,
                        file.LastModification,
                        File.GetLastWriteTimeUtc(output)
                    );
                }
            }
            else
            {
                return new BtFiles(
                    rawName,
                    FileState.Removed,
                    file.LastModification,
                    file.LastModification
                );
            }
        }

        /// <summary>
        /// Updates a file's status, allowing users to see what BTransfer is up to.
        /// </summary>
        /// <param name="file">The file to report about</param>
        private void AddToStatusFiles(FileData file)
        {
            if (null != CommunicationClass.FilesCache)
            {
                CommunicationClass.FilesCache.Set(file.Name, ConvertToBtFiles(file));
            }
        }

        /// <summary>
        /// Retrieve information about the latests files.
        /// </summary>
        /// <returns>A readonly enumerator</returns>
        public IEnumerable<BtFiles> GetStatusFiles()
        {
            // Only the MaxFileInfo most recently modified entries are returned, newest first.
            return (_cachedFiles.Get().OrderByDescending(p => p.LastModification).Take(
                    CommunicationClass.MaxFileInfo).Select(ConvertToBtFiles));
        }

        /// <summary>
        /// Fetch all the last modified files (i.e what the status show you).
        /// </summary>
        /// <param name="filterFile">The sub string that must be found in any file to be output.</param>
        /// <param name="files">A list of all file.</param>
        public void BuildFileList(string filterFile, List<BtFiles> files)
        {
            // The filter is a case-sensitive substring test on the output name, and a null filter
            // throws.
            var filesAdded =
                _cachedFiles.Get().Where(p => p.Name.Contains(filterFile)).OrderByDescending(p => p.LastModification).Take(
                CommunicationClass.MaxFileInfo).Select(ConvertToBtFiles);
            files.AddRange(filesAdded);
        }

        /// <summary>
        /// Get all files from the watched directory, and transfer them in the output.
        /// </summary>
        public void GatherFilesConnected(BrainTask self)
        {
            // Newest files come first, so if a stop request interrupts the loop, the most recent
            // files have already been handled. Each FileData snapshot is taken here, before the
            // wait.
            FileInfo[] files = GetInDirs().OrderByDescending(p => p.LastWriteTimeUtc).ToArray<FileInfo>();
            FileData[] datas = SaveFileInfo(files);

            // This delay is the stability window that the comparison further down relies on.
            self.Wait(ModificationScanDelay);

            // If the file is stable, transfer it.
            for (int i = 0; i < files.Length; ++i)
            {
                self.Wait(0);
                // The stop request is checked before each file. Files left unhandled are not
                // cached, so a later scan picks them up.
                if (self.ShouldClose())
                    break;
                FileInfo fileInfo = files[i];
                FileData fileData = datas[i];
                fileInfo.Refresh();

                // The file counts as stable only if its write time and size match the snapshot
                // taken before the wait. A file still being written is skipped this round. It
                // stays out of the cache, so the next scan offers it again.
                if (fileData.LastModification == fileInfo.LastWriteTimeUtc && fileData.Size == fileInfo.Length)
                {
                    TransferProcess(fileInfo, fileData);
                }
            }
        }

        /// <summary>
        /// Get all files from the watched directory, and transfer them in the output.
        /// From the complete path get what the directory need to watch.
        /// </summary>
        /// <exception cref="InvalidOperationException"> Thrown when the source or output directory is not valid.</exception>
        public void GatherFiles(BrainTask self = null)
        {
            CheckDirs();

            // It is asked to scan.
            _lastUpdate = DateTime.UtcNow;

            int lastChar = _lastCharForLocal;

            // The Credentials getter never returns null, so every networked source goes through
            // the connection below.
            if (null != Credentials && Type == DocType.Networked)
            {
                using (NetApiConnection connection = new NetApiConnection())
                {
                    /*  input  : E:\pouet\tout.txt 7
                     *  output : E:\pouet\ 7
                     */
                    string remote = Source;

                    // For a wildcard source, the connection is made to the static part before the
                    // local start index, without its trailing separator.
                    if (!FileTools.IsStatic(remote))
                    {
                        if (remote[lastChar - 1] == Path.DirectorySeparatorChar) { lastChar--; }

                        remote = remote.Substring(0, lastChar);
                    }

                    // The scan runs inside the using block, so the connection stays open for the
                    // whole scan and transfer.
                    if (connection.NetUseWithCredentials(remote, Credentials))
                    {
                        GatherFilesConnected(self);
                        return;
                    }
                    else
                    {
                        LoggerManager.Log.Trace("NetApi failed to use the specified credentials on : " + remote);
                        // The error code from the connection attempt is attached as a
                        // Win32Exception.
                        throw new Exception(
                            "NetApi failed to use the specified credentials on the UNC directory : " + remote,
                            new Win32Exception(connection.LastError));
                    }
                }
            }
            GatherFilesConnected(self);
        }

        public void SaveCache(string file)
        {
            _cachedFiles.Save(file);
        }

        /// <summary>
        /// This built a cache name specific to a givn file, that can be used to retrieve stuff from a cache.
        /// </summary>
        /// <param name="info">Information relative to the file processed.</param>
        /// <returns>The cache name for it.</returns>
        public string GetFileCacheName(FileInfo info)
        {
            // The key combines the path after the local start index with the source write time. A
            // modified file gets a new key and is transferred again.
            return info.FullName.Substring(_lastCharForLocal) + info.LastWriteTimeUtc.ToString();
        }

        /// <summary>
        /// Checks if a file has been transfered already in order not to relay the operation
        /// </summary>
        /// <param name="file">The file to check information from</param>
        /// <returns>True if the file as been transfered, false elsewhere.</returns>
        public bool IsOnHost(FileInfo file)
        {
            // Files older than the data lifespan are skipped when copying.
            if (file.LastWriteTimeUtc < DateTime.UtcNow - DataLifespan && IsCopy)
            {
                LoggerManager.Log.Debug("File : " + file.FullName + " exceed max file age (skipping).");
                return true;
            }

            // Bigger file can bring big trouble !
            if (file.Length >= DirectoryHandler.MaxFileSize)
            {
                LoggerManager.Log.Debug("File : " + file.FullName + " exceed max file size (skipping).");
                return true;
            }

            string fileCacheName = this.GetFileCacheName(file);
            FileData fileData = _cachedFiles.Get(fileCacheName);

            if (null != fileData)
            {
                // On a cache hit, the stored write time and size must both still match.
                return (fileData.LastModification == file.LastWriteTimeUtc
                    && fileData.Size == file.Length);
            }

            // On a cache miss, a file already in the output folder under the expected name counts
            // as transferred. It is then cached so later scans skip this check.
            string hostName = this.GetHostFilename(file);
            FileInfo hostInfos;
            try
            {
                hostInfos = new FileInfo(Path.Combine(OutputDir, hostName));
            }
            catch (Exception e)
            {
                throw new Exception("was " + file.FullName + ", going to : " + Path.Combine(OutputDir, hostName), e);
            }

            if (!hostInfos.Exists)
                return false;

            // The source write time is recorded because the output file's own time is the transfer
            // time. The output length is compared with the source length.
            fileData = new FileData(
                        hostName,
                        file.LastWriteTimeUtc,
                        hostInfos.Length);

            _cachedFiles.Set(fileCacheName, fileData);

            return (fileData.LastModification == file.LastWriteTimeUtc &&
                    fileData.Size == file.Length);
        }

        /// <summary>
        /// Removes the old files (using the file's name) from the BT memory.
        /// Call it from a thread calling this DirHandler object.
        /// </summary>
        private void CleanOldFile()
        {
            // Entries whose source write time is older than DataLifespan are dropped.
            DateTime end = DateTime.UtcNow - DataLifespan;
            Stack<KeyValuePair<string, FileData>> toRemove = new Stack<KeyValuePair<string, FileData>>();

            foreach (KeyValuePair<string, FileData> pair in _cachedFiles.GetPairs())
            {
                if (pair.Value.LastModification < end)
                {
                    toRemove.Push(pair);
                }
            }

            // Removal happens after the loop, so the cache is not changed while its pairs are
            // being enumerated.
            while (toRemove.Count > 0)
            {
                KeyValuePair<string, FileData> rem = toRemove.Pop();
                _cachedFiles.Remove(rem.Key);

                // The status list shows each dropped entry as Removed.
                CommunicationClass.SetFileState(rem.Value.Name, FileState.Removed);
            }
        }

        /// <summary>
        /// Begin the file transfert procedure for a given file and save its status in the memory.
        /// </summary>
        /// <param name="fileInfo">Information relative to the file.</param>
        /// <param name="fileData">Valuable into of the file.</param>
        private void TransferProcess(FileInfo fileInfo, FileData fileData)
        {
            string cacheName = GetFileCacheName(fileInfo);

            //_  try and copy to outputdir
            try
            {
                this.TransferFileOnHost(fileInfo);

                // The file is cached only after a successful transfer, so a failed one is tried
                // again on the next scan.
                _cachedFiles.Set(cacheName, fileData);
                AddToStatusFiles(fileData);
            }
            //_ if fail drop it.
            catch (Exception e)
            {
                LoggerManager.Log.Error(e);
            }
        }

        /// <summary>
        /// Push files that are inside about its directory into the push queue of the communication class.
        /// since this runnable object is a thread it must be started using the "Start" method.
        /// </summary>
        public void Run(BrainTask self)
        {
            // After a fatal error, the outer loop starts over and reloads the saved cache.
            while (!self.IsStop())
            {
                try
                {
                    int i = 0;

                    _cachedFiles.TryLoad();

                    // The loop runs once per one-second wait until a stop is requested.
                    while (!self.WaitStop(1000))
                    {
                        // Without target servers, nothing is scanned and the error is logged on
                        // every pass.
                        if (_serverList.Count == 0)
                        {
                            LoggerManager.Log.Error("The directory '" + this.Source + "' has no targeted servers, files won't be sent");
                        }
                        else if (NeedsUpdate())
                        {
                            try
                            {
                                i++;
                                // Finding files.
                                GatherFiles(self);

                                // The cache is saved after each scan so transferred files are
                                // remembered across restarts.
                                _cachedFiles.Save();
                            }
                            catch (Exception e)
                            {
                                LoggerManager.Log.Error(e);
                            }

                            // i counts scan attempts, failed ones included, so old entries are
                            // cleaned on every tenth attempt.
                            if ((i % 10) == 0)
                                CleanOldFile(); // We do that because we have a precious time resource.
                        }
                    }

                    _cachedFiles.Save();
                }
                catch (Exception e)
                {
                    LoggerManager.Log.Fatal(e);
                }
            }
        }

        /// <summary> Start the download service. </summary>
        public void Start()
        {
            // Servers are resolved once here, so later changes to ServerIdList take effect only on
            // the next Start.
            _serverList = EntityContainer<Server>.GetEntities(ServerIdList);

            // The cache file in ConfigDir is named after this handler's Guid.
            _cachedFiles = new Cache<string, FileData>(Path.Combine(ConfigDir, Guid.ToString() ?? ""));

            lock (this)
            {
                EntityContainer<DirectoryHandler>.Register(this);
                // SetValue must have been called before Start, because _task is dereferenced here.
                GetValue().Start(() => { Run(this._task); }, System.Threading.ThreadPriority.Normal);
            }
        }

        /// <summary>
        /// Stop the downaloder
        /// </summary>
        public void Stop()
        {
            EntityContainer<DirectoryHandler>.UnRegister(this);
            GetValue().Stop();
        }

        public BrainTask GetValue()
        {
            return _task.GetValue();
        }

        public void SetValue(BrainTask val)
        {
            _task = val;
            _task.Name = "Source Downloader (" + Source + ")";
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

        protected virtual void Dispose(bool disposing)
        {
            if (_credential != null)
                _credential.Dispose();
            _credential = null;
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
