using log4net;
using NokitaKaze.Base58Check;
using FenleNex.Win.SharedDependencies.MHL.Ignore;
using FenleNex.Win.SharedDependencies.MHL.Interfaces;
using FenleNex.Win.SharedDependencies.MHL.Legacy;
using FenleNex.Win.SharedDependencies.MHL.Scopes;
using FenleNex.Win.SharedDependencies.MHL.XML;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;

namespace FenleNex.Win.SharedDependencies.MHL{
    public class MhlController : IMhlAwareness, IMhlCreation, IDisposable{
        private static readonly ILog _Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Keys are absolute paths with the platform's separator. The dictionary is written on the processing
        /// thread, so read it after WaitForCompletion is set.
        /// </summary>
        public Dictionary<string, IHashType> FileHashes { get; }

        public HashSet<string> Scopes { get; }

        public ManualResetEvent WaitForCompletion { get { return m_WaitForCompletion; } }

        public event ProgressEventHandler ProgressChanged;

        private ConcurrentQueue<Tuple<string, FileToProcessType>> _processQueue;
        private readonly Thread _processMhlsThread;
        private bool _finalized;
        private readonly CancellationTokenSource _cancellationTokenSource;
        private readonly string _xsdLocation;
        private readonly object _processThreadSync = new object();
        private readonly List<IMhlType> _manifests;
        private string _rootScope;
        private Func<string, bool> _fileExists;
        private Func<string, FileMode, FileAccess, Stream> _getStream;
        private readonly IReadOnlyList<IIgnorePattern> _defaultIgnorePatterns = GetDefaultIgnorePatterns();

        private readonly ManualResetEvent m_WaitForCompletion = new ManualResetEvent(false);

        /// <summary>
        /// Initializes a new instance of the MhlController class
        /// </summary>
        /// <param name="cancellationTokenSource">The cancellation token source, used to signal the controller if it should cancel working</param>
        /// <param name="fileExists">A function for determining if a file exists</param>
        /// <param name="getStream">A function to open a file stream</param>
        /// <param name="rootScope">The root scope of the MHL chain. Used for chain files</param>
        /// <param name="xsdLocation">The location of the xsd file</param>
        public MhlController(CancellationTokenSource cancellationTokenSource, Func<string, bool> fileExists, Func<string, FileMode, FileAccess, Stream> getStream, string rootScope = null, string xsdLocation = null){
            _cancellationTokenSource = cancellationTokenSource;
            _fileExists = fileExists;
            _getStream = getStream;
            _rootScope = rootScope;
            _xsdLocation = xsdLocation;
            _processQueue = new ConcurrentQueue<Tuple<string, FileToProcessType>>();
            // The thread is created here but started only on the first queued item. As a
            // background thread it does not keep the process alive.
            _processMhlsThread = new Thread(() => { ProcessMhls(); });
            _processMhlsThread.IsBackground = true;
            _manifests = new List<IMhlType>();
            FileHashes = new Dictionary<string, IHashType>();
            Scopes = new HashSet<string>();
        }

        public void Dispose(){
            if (_processMhlsThread != null){
                // This cancels the caller's token source, which affects anyone else sharing it.
                // The pulse wakes a waiting processing thread so it can exit.
                _cancellationTokenSource.Cancel();
                lock (_processThreadSync){
                    Monitor.Pulse(_processThreadSync);
                }
            }
        }

        /// <summary>
        /// Call this method when all of the MHL files has been processed. Will wait until it has completed.
        /// </summary>
        public void FinalizeMhlProcessing(){
            _finalized = true;
            // If nothing was ever queued, the thread never started, and this returns without
            // waiting.
            if (_processMhlsThread.IsAlive){
                lock (_processThreadSync){
                    Monitor.Pulse(_processThreadSync);
                }
                WaitForCompletion.WaitOne();
            }
        }

        /// <summary>
        /// Will add the ChainFile to the processing queue
        /// Every manifest linked to in the chain will be added to the queue as well
        /// </summary>
        public void ProcessMhlHistory(string path){
            var fileToProcessType = GetFileToProcessType(path);
            if (fileToProcessType == FileToProcessType.CHAIN){
                AddItemToProcessQueue(path, fileToProcessType);
            }
        }

        /// <summary>
        /// Will add just this file to the processing queue, assuming the file is a legacy .mhl file
        /// </summary>
        public void ProcessSingleManifest(string path){
            // Only legacy 1.1 files are queued here. A 2.0 manifest is processed only through a
            // chain.
            var fileToProcessType = GetFileToProcessType(path);
            if (fileToProcessType == FileToProcessType.LEGACY_MHL){
                AddItemToProcessQueue(path, fileToProcessType);
            }
        }

        private void AddItemToProcessQueue(string path, FileToProcessType fileToProcessType){
            _processQueue.Enqueue(new Tuple<string, FileToProcessType>(path, fileToProcessType));
            if (!_processMhlsThread.IsAlive){
                _processMhlsThread.Start();
            }

            lock (_processThreadSync){
                Monitor.Pulse(_processThreadSync);
            }
        }

        /// <summary>
        /// Processes all files in the process queue until it's empty or the controller is disposed
        /// </summary>
        private void ProcessMhls(){
            try{
                // After FinalizeMhlProcessing the loop still drains what is queued. Cancellation
                // stops it at once, even if items remain.
                while ((_processQueue.Count > 0 || !_finalized) && !_cancellationTokenSource.IsCancellationRequested){
                    lock (_processThreadSync){
                        if (_processQueue.Count == 0 && !_finalized && !_cancellationTokenSource.IsCancellationRequested){
                            Monitor.Wait(_processThreadSync);
                        }
                    }
                    // Dispose pulses the thread awake, so cancellation is checked again before
                    // taking an item.
                    if (!_cancellationTokenSource.IsCancellationRequested && _processQueue.TryDequeue(out var itemToProcess)){
                        if (itemToProcess.Item2 == FileToProcessType.CHAIN){
                            ProcessHistory(itemToProcess.Item1);
                        } else {
                            ProcessManifest(itemToProcess);
                        }
                    }
                }

                // This raises the finished event, which sets WaitForCompletion. It also runs after
                // cancellation, so waiters return.
                InvokeProgressChanged(null, finished: true);
            } catch (Exception e){
                _Logger.Error("Exception occured in ProcessMhls. Message: " + e.Message);
                // The event is set here too so that FinalizeMhlProcessing does not block after a
                // failure. The finished event is not raised on this path.
                WaitForCompletion.Set();
            }
        }

        /// <summary>
        /// Processes a manifest file (.mhl)
        /// This method will read the file and add the content to the fileHashes List
        /// </summary>
        private void ProcessManifest(Tuple<string, FileToProcessType> pathToProcess){
            try{
                string mhlPath = pathToProcess.Item1;
                IMhlType manifest;
                if (pathToProcess.Item2 == FileToProcessType.LEGACY_MHL){
                    manifest = _getStream.Invoke(mhlPath, FileMode.Open, FileAccess.Read).Load<MediaHashList>();
                    _manifests.Add(manifest);
                    UpdateFileInformation(mhlPath, manifest);
                    InvokeProgressChanged(mhlPath);
                } else if (pathToProcess.Item2 == FileToProcessType.ASC_MHL){
                    bool isValid = true;
                    // Schema validation runs only when an xsd location is given and the schema
                    // file exists. Otherwise the manifest is loaded unvalidated. An invalid
                    // manifest is reported and not added.
                    if (_xsdLocation != null && _fileExists(Path.Combine(_xsdLocation, Constants.ASCMHL_XSD))){
                        try{
                            XmlUtils.ValidateXmlFile(mhlPath, _getStream, Path.Combine(_xsdLocation, Constants.ASCMHL_XSD));
                        } catch (System.Xml.XmlException ex){
                            isValid = false;
                            InvokeProgressChanged(mhlPath, ex.Message);
                        }
                    }

                    if (isValid){
                        manifest = _getStream.Invoke(mhlPath, FileMode.Open, FileAccess.Read).Load<HashListType>();
                        _manifests.Add(manifest);
                        UpdateFileInformation(mhlPath, manifest);
                        InvokeProgressChanged(mhlPath);
                    }
                }

            } catch (Exception e){
                // A failing manifest is logged and skipped; the queue continues.
                _Logger.Error("Exception occured in ProcessManifest. Message: " + e.Message);
            }
        }

        /// <summary>
        /// Retrieves all manifests from a chain file (ascmhl_chain.xml)
        /// Verifies that the c4 hash for referenced manifests files matches the value in the chain file
        /// </summary>
        private void ProcessHistory(string path){
            try{
                var chain = _getStream.Invoke(path, FileMode.Open, FileAccess.Read).Load<DirectoryType>();
                var dir = Path.GetDirectoryName(path);
                bool rootScopeAdded = false;
                // Manifests are applied in sequence order, so later generations merge over earlier
                // ones. A rename can only move a record that an earlier manifest has already
                // added.
                foreach (var hashlistType in chain.hashlist.OrderBy(hlt => hlt.sequencenr)){
                    if (_fileExists(Path.Combine(dir, hashlistType.path))){
                        if (CheckMhlIntegrity(Path.Combine(dir, hashlistType.path), hashlistType.c4.Value)){
                            if (!rootScopeAdded){
                                // The scope is the folder that holds the ascmhl folder, relative
                                // to the root scope. For example, with root scope "D:\Card" and
                                // dir "D:\Card\A001\ascmhl", Replace gives "\A001\ascmhl",
                                // GetDirectoryName gives "\A001" and TrimStart gives "A001". It is
                                // added once per chain, after the first manifest that passes the
                                // integrity check. An empty scope (a chain at the root) is not
                                // added.
                                var scope = Path.GetDirectoryName(string.IsNullOrEmpty(_rootScope) ? dir : dir.Replace(_rootScope, string.Empty)).TrimStart(Path.DirectorySeparatorChar);
                                if (!string.IsNullOrEmpty(scope)){
                                    rootScopeAdded = true;
                                    Scopes.Add(scope);
                                }
                            }

                            ProcessManifest(new Tuple<string, FileToProcessType>(Path.Combine(dir, hashlistType.path), FileToProcessType.ASC_MHL));
                        } else {
                            _Logger.Error("MHL c4 hash mismatch: " + hashlistType.path);
                            InvokeProgressChanged(hashlistType.path, "MHL c4 hash mismatch.");
                        }
                    } else {
                        _Logger.Error("MHL not found: " + hashlistType.path);
                        InvokeProgressChanged(hashlistType.path, "MHL not found.");
                    }
                }
            } catch (Exception e){
                // An unreadable chain is logged and abandons the rest of that chain.
                _Logger.Error("Exception occured in ProcessHistory. Message: " + e.Message);
            }

        }

        /// <summary>
        /// The manifest passes if its c4 value matches the chain entry with either flag value.
        /// </summary>
        private bool CheckMhlIntegrity(string mhl, string hash){
            return (AscMhlHelper.Getc4ValueForfile(mhl, _getStream, false).Equals(hash) ||
                    AscMhlHelper.Getc4ValueForfile(mhl, _getStream, true).Equals(hash));
        }

        enum FileToProcessType{
            CHAIN,       // If the file is named ascmhl_chain.xml, it is a chain file
            LEGACY_MHL,  // Pre ASC MHL format
            ASC_MHL,     // ASC MHL format
            OTHER        // Not a .mhl file
        }

        /// <summary>
        /// Gets the FileToProcess type for a given path.
        /// If the file is a pre ASC .mhl file, the type will be set to "LEGACY_MHL"
        /// If the file is a .mhl file, compliant to the ASC-MHL standard, the type will be set to "ASC_MHL"
        /// If the file is an ascmhl_chain.xml file, the type will be set to "CHAIN"
        /// If none of the above, the output will be set to "OTHER"
        /// </summary>
        private FileToProcessType GetFileToProcessType(string path){
            try{
                // Inside the ascmhl folder only the chain file is recognised; any other file there
                // yields OTHER. Those manifests are reached only through ProcessHistory. Any
                // exception, including a path with no parent, also yields OTHER.
                if (Directory.GetParent(path).Name.Equals(Constants.ASCMHL_FOLDER, StringComparison.InvariantCultureIgnoreCase)){
                    if (IsChainFile(path) == true){
                        return FileToProcessType.CHAIN;
                    }
                } else{
                    var mhlVersion = GetMhlVersion(path);
                    if (mhlVersion == "1.1"){
                        return FileToProcessType.LEGACY_MHL;
                    }
                    if (mhlVersion == "2.0"){
                        return FileToProcessType.ASC_MHL;
                    }

                }
            } catch{
                _Logger.Info("Unable to detect file process type for " + path);
            }
            return FileToProcessType.OTHER;
        }

        private bool IsChainFile(string path){
            return Path.GetFileName(path).Equals(Constants.CHAIN_FILE, StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// This reads the path directly rather than through _getStream. It returns null on any
        /// failure, which leads to OTHER.
        /// </summary>
        private string GetMhlVersion(string path){
            try{
                // Matching is by local name only, so the version of the first "hashlist" element
                // is used whatever its namespace.
                return XDocument
                    .Load(path)
                    .Descendants()
                    .First(d => d.Name.LocalName == "hashlist")
                    .Attribute("version").Value;
            } catch (Exception e){
                _Logger.Error("Exception occured in GetMhlVersion. Message: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Add new information about a file to the fileHashes. 
        /// If the file already exists, it will be replaced with either the new hash information, or if it exists, the latest modification will be used.
        /// If the file is renamed, the hash stored under the previous path is moved to the new path.
        /// </summary>
        internal void UpdateFileInformation(string path, IMhlType manifest){

            if (manifest is MediaHashList mediaHashList){

                var directoryPath = Path.GetDirectoryName(path);
                foreach (Hash hash in mediaHashList.Hashes){
                    // Legacy paths are relative to the folder of the manifest itself.
                    var fileName = directoryPath.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar + hash.FileIncludingDirectoryPath.Replace('/', Path.DirectorySeparatorChar);
                    if (!FileHashes.ContainsKey(fileName)){
                        FileHashes.Add(fileName, hash);
                    } else if (FileHashes.TryGetValue(fileName, out var currentHashRecord) && currentHashRecord.GetHashDate(mediaHashList.Creator.Finished, out var currentHashDate) && currentHashDate.ToUniversalTime() < hash.HashDate.ToUniversalTime()){
                        FileHashes.Remove(fileName);
                        FileHashes.Add(fileName, hash);
                    }
                }
            } else if (manifest is HashListType hashListType){

                // ASC MHL paths are relative to the parent of the ascmhl folder, so the path goes
                // up two levels. For example, "D:\Card\A001\ascmhl\0001.mhl" with hash path
                // "Clips/C001.mov" gives "D:\Card\A001\Clips\C001.mov".
                var directoryPath = Path.GetDirectoryName(Path.GetDirectoryName(path));
                // Directory hashes are skipped; only file hashes are recorded.
                foreach (HashType hash in hashListType.hashes.Where(hash => hash is HashType)){
                    var fileName = directoryPath.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar + hash.path.Value.Replace('/', Path.DirectorySeparatorChar);
                    if (!FileHashes.ContainsKey(fileName)){
                        // A renamed file moves the record stored under previousPath to the new key
                        // and updates it in place. If no record exists under previousPath, the new
                        // hash is stored as it is.
                        if (String.IsNullOrEmpty(hash.previousPath)){
                            FileHashes.Add(fileName, hash);
                        } else {
                            var previousFileName = directoryPath.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar + hash.previousPath.Replace('/', Path.DirectorySeparatorChar);
                            if (FileHashes.TryGetValue(previousFileName, out var previousHashRecord)){
                                UpdateExistingHashWithNewValues(previousHashRecord as HashType, hash);
                                FileHashes.Remove(previousFileName);
                                FileHashes.Add(fileName, previousHashRecord);
                            } else {
                                FileHashes.Add(fileName, hash);
                            }
                        }
                    } else {
                        // A repeated path merges into the stored record instead of replacing it,
                        // so hash formats from earlier manifests are kept.
                        if (FileHashes.TryGetValue(fileName, out var existingHashRecord)){
                            UpdateExistingHashWithNewValues(existingHashRecord as HashType, hash);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The path is always taken from the new hash. previousPath and metadata are overwritten
        /// only when the new hash has them, so an absent value keeps the earlier one.
        /// </summary>
        internal static void UpdateExistingHashWithNewValues(HashType currentHash, HashType newHash){
            currentHash.path = newHash.path;
            currentHash.c4 = MHLExtensionMethods.UpdateHash(currentHash.c4, newHash.c4);
            currentHash.md5 = MHLExtensionMethods.UpdateHash(currentHash.md5, newHash.md5);
            currentHash.sha1 = MHLExtensionMethods.UpdateHash(currentHash.sha1, newHash.sha1);
            currentHash.xxh128 = MHLExtensionMethods.UpdateHash(currentHash.xxh128, newHash.xxh128);
            currentHash.xxh3 = MHLExtensionMethods.UpdateHash(currentHash.xxh3, newHash.xxh3);
            currentHash.xxh64 = MHLExtensionMethods.UpdateHash(currentHash.xxh64, newHash.xxh64);
            if (newHash.previousPath != null){
                currentHash.previousPath = newHash.previousPath;
            }
            if (newHash.metadata != null){
                currentHash.metadata = newHash.metadata;
            }

        }

        /// <summary>
        /// Raises the ProgressChanged event
        /// </summary>
        private void InvokeProgressChanged(string path, string errorMessage = null, bool finished = false){
            ProgressChanged?.Invoke(this, _manifests.Count, path, FileHashes.Count, errorMessage, finished);
            if (finished){
                WaitForCompletion.Set();
            }
        }

        public bool CreateMHL(string location, string sourceLabel, Func<string, bool> fileExists, Func<string, bool> createFolderIfNotExists, Func<string, string, int> getFileCount, Func<string, FileMode, FileAccess, Stream> getStream, CreatorInfo creatorInfo, List<FileHashInfo> fileHashes, HashSet<string> scopes, MhlProcess processType, string[] IgnorePatterns, Dictionary<string, string> sourceReview, Dictionary<string, Dictionary<string, string>> clipReview, out string fileName){
            // Only the default ignore patterns filter the file list here. IgnorePatterns is only
            // passed on to the manifest.
            fileHashes = fileHashes.Where(fileHash => IgnorePatternHelper.PassesIgnorePatterns(fileHash.FileNameDestination, _defaultIgnorePatterns)).ToList();
            Scope root = CreateScopeTree(location, scopes);
            root.AddFileHashes(ref fileHashes);

            var manifest = AscMhlHelper.CreateManifestWithInfo(creatorInfo, processType, IgnorePatterns);
            AscMhlHelper.AddSourceReviewToManifest(manifest, sourceReview);
            var returnValue = root.CreateMHL(manifest, sourceLabel, clipReview, fileExists, createFolderIfNotExists, getFileCount, getStream, _xsdLocation);
            fileName = root.MhlFileName;
            return returnValue;
        }

        private Scope CreateScopeTree(string root, HashSet<string> scopes){
            Scope returnScope = new Scope(root, "");
            // Sorting puts each parent scope right before the scopes beneath it: the separator is
            // compared as the lowest character, so a sibling such as "A001_1" cannot sort between
            // "A001" and "A001\B".
            returnScope.CreateScopeTree(scopes.OrderBy(s => s.Replace(Path.DirectorySeparatorChar, '\0'), StringComparer.Ordinal).ToList());
            return returnScope;
        }

        private static IReadOnlyList<IIgnorePattern> GetDefaultIgnorePatterns(){

            return new List<IIgnorePattern>(){
                new IgnoreAny(Constants.IGNORE_DS_STORE),
                new IgnoreAny(Constants.IGNORE_ASCMHL)
            };
        }
    }
}
