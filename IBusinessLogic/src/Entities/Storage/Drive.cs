using System; // Provides the Math class for mathematical calculations.
using System.Collections.Generic; // Provides collections like List<T> and Dictionary<TKey, TValue>.
using System.ComponentModel; // Provides INotifyPropertyChanged and attributes for property change notifications.
using System.IO; // Provides classes for file and directory operations and streams.
using System.Linq; // Provides LINQ (Language Integrated Query) capabilities for collections.
using System.Reflection; // Provides types for reflection, such as MethodBase (used for logging).
using System.Runtime.CompilerServices; // Provides the CallerMemberName attribute.
using System.Security.AccessControl; // Provides security classes like DirectorySecurity and FileSecurity.
using System.Threading; // Provides threading utilities like CancellationTokenSource for asynchronous operations.
using System.Threading.Tasks; // Provides non-blocking asynchronous programming support.
using HedgeEnabled;
using HedgeEnabled.JsonModel;
using log4net;
using Service;
using Service.DriveVendors.IXDEFEN;
using Service.DriveVendors.RalleLor;
using FenleNex.Win.SharedDependencies.StorageBrowser; // Provides classes for buffering and storage browsing.
using FenleNex.Win.SharedDependencies.StorageBrowser.FileSystemInfo; // Provides interfaces for file and directory information.
using FenleNex.Win.SharedDependencies.Utilities.FileSystem; // Provides file system utilities for file and folder operations.
using FenleNex.Win.SharedDependencies.Utilities.Hardware; // Provides hardware-related utilities, like drive information.
using FenleNex.Win.SharedDependencies.Utilities.Volumes;

namespace IBusinessLogic.Entities.Storage
{
    public class Drive : IStorage, IStreamProvider
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType); // Logger instance for logging messages related to the `Drive` class.

        public event PropertyChangedEventHandler PropertyChanged; // Event triggered when a property value changes, using `INotifyPropertyChanged`.

        // Notifies subscribed listeners when a property value changes.
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            // Invokes the PropertyChanged event with the specified property name.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Gets or sets the number of bytes reserved for use when copying or moving content.
        /// </summary>
        public long ReservedNumberOfBytes { get; set; }

        /// <summary>
        /// Gets the unique identifier for the drive.
        /// </summary>
        public string Identifier { get; protected set; }

        /// <summary>
        /// Gets the name of the drive.
        /// </summary>
        public string Name { get; protected set; }

        /// <summary>
        /// Gets the root path of the drive.
        /// </summary>
        public string RootPath { get; protected set; }

        /// <summary>
        /// Gets the total size of the drive in bytes.
        /// </summary>
        public long TotalBytesSize { get; private set; }

        /// <summary>
        /// Gets the type of storage for the drive (e.g., HDD, SSD).
        /// </summary>
        public StorageType StorageType { get; private set; }

        /// <summary>
        /// Gets the hedge encryption information of the drive.
        /// </summary>
        public HedgeEnabledModel HedgeEnabled { get; private set; }

        /// <summary>
        /// Gets the extended information about the drive, such as hardware details.
        /// </summary>
        public ExtendedStorageInformation ExtendedInformation { get; private set; }

        /// <summary>
        /// Gets a value indicating whether the drive is write-protected.
        /// Returns true if extended information is unavailable or if access type is read-only.
        /// </summary>
        public bool WriteProtected => ExtendedInformation == null || ExtendedInformation.Access == AccessType.ReadOnly;

        /// <summary>
        /// Gets the stream provider for the drive, typically used for streaming data.
        /// </summary>
        public IStreamProvider StreamProvider => this;

        /// <summary>
        /// Gets a value indicating whether the drive can be renamed.
        /// By default, this is true.
        /// </summary>
        public virtual bool RenamePossible => true;

        /// <summary>
        /// The name of the volume associated with the drive.
        /// </summary>
        private string _volumeName;

        /// <summary>
        /// Gets or sets the volume label of the drive.
        /// Trims any leading or trailing whitespace from the assigned value.
        /// </summary>
        public string VolumeName
        {
            get => _volumeName;
            set
            {
                // The value must not be null, because Trim is called on it. Assignments that
                // differ only by surrounding whitespace raise no notification.
                if (_volumeName != value.Trim())
                {
                    _volumeName = value.Trim();
                    NotifyPropertyChanged(); // Notify that the VolumeName property has changed.
                }
            }
        }

        /// <summary>
        /// Private storage for the number of free bytes available on the drive.
        /// </summary>
        private long _bytesAvailable;

        /// <summary>
        /// Gets or sets the number of free bytes available on the drive.
        /// When set, it also updates the total bytes of data by subtracting the available bytes and the size of the recycle bin from whole drive size.
        /// </summary>
        public long BytesAvailable
        {
            get => _bytesAvailable;
            set
            {
                if (_bytesAvailable != value)
                {
                    _bytesAvailable = value;
                    // TotalBytesOfData is derived only here, as total size minus free space minus
                    // the recycle bin size. For example 1000 - 400 - 100 gives 500. For the
                    // network case both sizes are -1, so it becomes -1 - (-1) - 0 = 0. It is
                    // recomputed only when BytesAvailable actually changes, so TotalBytesSize and
                    // _sizeOfRecycleBin must hold their values before this setter runs.
                    TotalBytesOfData = TotalBytesSize - BytesAvailable - _sizeOfRecycleBin; // Update total bytes of data.
                    NotifyPropertyChanged();                                               // Notify that the BytesAvailable property has changed.
                }
            }
        }

        /// <summary>
        /// Private storage for the total bytes of data stored on the drive.
        /// </summary>
        private long _totalBytesOfData;

        /// <summary>
        /// Gets or sets the total bytes of data currently occupied on the drive.
        /// </summary>
        public long TotalBytesOfData
        {
            get => _totalBytesOfData;
            private set
            {
                if (_totalBytesOfData != value)
                {
                    _totalBytesOfData = value;
                    NotifyPropertyChanged(); // Notify that the TotalBytesOfData property has changed.
                }
            }
        }

        /// <summary>
        /// Private storage for the size of the recycle bin.
        /// </summary>
        private readonly long _sizeOfRecycleBin; // Stores the total size of items in the recycle bin in bytes, initialized in the constructor.

        private StorageProcessingState _processingState;

        /// <summary>
        /// Gets or sets the processing state of the drive.
        /// </summary>
        public StorageProcessingState ProcessingState
        {
            get => _processingState;
            set
            {
                if (_processingState != value)
                {
                    _processingState = value;
                    // Ejectability is recomputed on every state change, because it depends on the
                    // processing state.
                    SetEjectableState(); // Update ejectability state based on the new processing state.
                    NotifyPropertyChanged(); // Notify that the ProcessingState property has changed.
                }
            }
        }

        /// <summary>
        /// Indicates whether new data has been added to the drive.
        /// </summary>
        private bool _isNew;

        /// <summary>
        /// Gets or sets a value indicating whether new items have been copied to the drive.
        /// </summary>
        public bool IsNew
        {
            get => _isNew;
            set
            {
                if (_isNew != value)
                {
                    _isNew = value;
                    NotifyPropertyChanged(); // Notify that the IsNew property has changed.
                }
            }
        }

        private bool _isEjectable;

        /// <summary>
        /// Gets or sets a value indicating whether the drive is ejectable.
        /// </summary>
        public bool IsEjectable
        {
            get => _isEjectable;
            set
            {
                if (_isEjectable != value)
                {
                    _isEjectable = value;
                    NotifyPropertyChanged(); // Notify that the IsEjectable property has changed.
                }
            }
        }

        /// <summary>
        /// Until real features are loaded the drive reports no RalleLor support, so Eject falls
        /// through to the other paths.
        /// </summary>
        private RalleLorFeatures _ralleLorFeatures = new(false, false, RalleLorMediaType.UKNOWN);

        /// <summary>
        /// Gets or sets the RalleLor features of the drive."
        /// </summary>
        public RalleLorFeatures RalleLorFeatures
        {
            get => _ralleLorFeatures;
            set
            {
                if (_ralleLorFeatures != value)
                {
                    _ralleLorFeatures = value;
                    NotifyPropertyChanged(); // Notify that the RalleLorFeatures property has changed.
                }
            }
        }

        private IXDEFENFeatures _ixdefenFeatures = new(null);

        /// <summary>
        /// Gets or sets the IXDEFEN features of the drive."
        /// </summary>
        public IXDEFENFeatures IXDEFENFeatures
        {
            get => _ixdefenFeatures;
            set
            {
                if (_ixdefenFeatures != value)
                {
                    _ixdefenFeatures = value;
                    NotifyPropertyChanged(); // Notify that the IXDEFENFeatures property has changed.
                }
            }
        }

        protected Drive(DirectoryInfo directoryInfo)
        {
            Name = directoryInfo.Name;
            Identifier = directoryInfo.FullName;
            // Off Windows a UNC path is not rooted (it would lie under the working folder): the share is its own root.
            RootPath = OperatingSystem.IsWindows() ? directoryInfo.Root.FullName : directoryInfo.ToString();

            // The volume name is the last non-empty segment of the root. For example "C:\" gives
            // "C:", and the UNC root "\\server\share" gives "share".
            VolumeName = RootPath.Split('\\', StringSplitOptions.RemoveEmptyEntries).Last();

            // -1 marks the size as unknown. Total is set before free space so the derived occupied
            // value uses it.
            TotalBytesSize = -1;
            BytesAvailable = -1;
            _sizeOfRecycleBin = 0;

            StorageType = StorageType.NETWORK;

            // Marks the drive as read-write so it is not reported as write-protected. This must
            // precede Initialize, which reads it when deciding ejectability.
            ExtendedInformation = new(AccessType.ReadWrite, string.Empty, string.Empty, string.Empty, string.Empty);

            Initialize(reloadExtendedInfo: false);
        }

        // Constructor to initialize the Drive object for either a drive or a directory path.
        public Drive(string path, bool isNew = false, bool reloadExtendedInfo = true) : this(new DriveInfo(GetVolumeRoot(path)), isNew, reloadExtendedInfo)
        {
        }

        /// <summary>
        /// The root of the volume the path lies on: its drive on Windows ("E:\"), elsewhere the
        /// deepest mount point that holds it ("/media/card" for "/media/card/DCIM").
        /// </summary>
        private static string GetVolumeRoot(string path)
        {
            if (OperatingSystem.IsWindows())
            {
                return Path.GetPathRoot(path);
            }

            var fullPath = Path.GetFullPath(path);
            return DriveInfo.GetDrives()
                .Select(drive => drive.Name)
                .Where(root => fullPath == root || fullPath.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar))
                .OrderByDescending(root => root.Length)
                .FirstOrDefault() ?? Path.GetPathRoot(path);
        }

        // Constructor to initialize the Drive object for either a drive or a directory path.
        private Drive(DriveInfo driveInfo, bool isNew, bool reloadExtendedInfo)
        {
            IsNew = isNew;

            // Extract the drive name and use it as the unique identifier.
            Name = driveInfo.Name;
            // Identifier and RootPath drop the trailing backslash. For example "E:\" becomes "E:".
            Identifier = RootPath = Name.TrimEnd('\\');

            // This must run after Name and RootPath are set, because it reads both, and before the
            // sizes below, which depend on StorageType.
            DetermineStorageType(driveInfo);

            // TotalBytesSize must be assigned before BytesAvailable, because the BytesAvailable
            // setter derives TotalBytesOfData from it. Network drives are not queried, and -1
            // marks their size as unknown.
            _sizeOfRecycleBin = StorageType == StorageType.NETWORK ? 0 : RecycleBinHelper.GetSizeOfRecycleBin(RootPath);
            TotalBytesSize = StorageType == StorageType.NETWORK ? -1 : driveInfo.TotalSize;
            BytesAvailable = StorageType == StorageType.NETWORK ? -1 : driveInfo.TotalFreeSpace;

            // ExtendedInformation must be loaded before Initialize, because SetEjectableState
            // reads it and a null value makes the drive non-ejectable and write-protected.
            ExtendedInformation = StorageInformation.GetExtendedDriveInfo(RootPath, reloadExtendedInfo);

            Initialize(reloadExtendedInfo);
        }

        private void Initialize(bool reloadExtendedInfo)
        {
            SetEjectableState();

            HedgeEnabled = HedgeEnabledProvider.GetHedgeEnabledModel(RootPath);

            RalleLorFeatures = (RalleLorFeatures)ServiceProvider.Instance.RalleLorManager.GetFeatures(RootPath);

            IXDEFENFeatures = (IXDEFENFeatures)ServiceProvider.Instance.IXDEFENManager.GetFeatures(RootPath);
        }

        public async Task InitializeDriveVendorFeatures(bool reloadExtendedInfo)
        {
            // Device lists are refreshed only on request and while the service is started.
            // Otherwise the features come from the managers' last known device lists.
            if (reloadExtendedInfo && ServiceProvider.Instance.ServiceState == ServiceState.STARTED)
            {
                await Task.WhenAll(new List<Task>
                {
                    ServiceProvider.Instance.RalleLorManager.GetDevicesAsync(),
                    ServiceProvider.Instance.IXDEFENManager.GetDevicesAsync()
                });
            }

            RalleLorFeatures = (RalleLorFeatures)ServiceProvider.Instance.RalleLorManager.GetFeatures(RootPath);

            IXDEFENFeatures = (IXDEFENFeatures)ServiceProvider.Instance.IXDEFENManager.GetFeatures(RootPath);
        }

        /// <summary>
        /// Indexes the total size of the specified files or folders, accounting for network drive limitations if applicable.
        /// </summary>
        public async Task<long> IndexSize(string[] paths, CancellationTokenSource cancellationTokenSource)
        {
            long totalBytesToCopy = 0;

            // Read-only drives that report zero occupied bytes have their size computed by walking
            // the files, instead of trusting TotalBytesOfData.
            var getTotalSizeManually = ExtendedInformation?.Access == AccessType.ReadOnly && TotalBytesOfData == 0; // Calculate the size manually for read-only drives that report no occupied space

            if (paths == null)
            {
                // Check if paths is null and the storage type of the current drive is someting else from network, also we dont want to use it if it manually determined that space is occupided
                if (StorageType != StorageType.NETWORK && !getTotalSizeManually)
                {
                    // For local drives the whole-drive size comes from the cached occupied-bytes
                    // value, with no file walk.
                    return TotalBytesOfData;
                }

                // With no paths given, the drive's Name, which is its root, is indexed in full.
                paths = new[] { Path.IsPathRooted(Name) ? Name : Identifier }; // Use Name as the path if paths is null, basically root which is calculated in background
            }

            foreach (var path in paths)
            {
                if (FileFolderHelper.IsFile(path))
                {
                    totalBytesToCopy += new FileInfo(path).Length; // Get file size and add to total bytes.
                }
                else if (FileFolderHelper.IsFolder(path) && Directory.Exists(new DirectoryInfo(path).FullName))
                {
                    try
                    {
                        // The recursive walk runs on the thread pool so the caller is not blocked,
                        // and it honours the token's cancellation.
                        totalBytesToCopy += await Task.Run(() => FileFolderHelper.IndexFolderSize(path, 0, cancellationTokenSource.Token)); // Recursively calculate folder size and add to total bytes.
                    }
                    catch (OperationCanceledException)
                    {
                        // On cancellation the partial total is returned, and no exception reaches
                        // the caller.
                        return totalBytesToCopy; // Return size as indexed up to the current point if canceled.
                    }
                }
            }

            return totalBytesToCopy;
        }
        /// <summary>
        /// Retrieves all files and directories from a specified directory, including invalid items.
        /// </summary>
        public bool GetItemsFromDirectory(string directory, out string[] files, out string[] directories, out string[] invalidFiles, out string[] invalidDirectories, out string errorMessage, bool sortItems = false, string searchPattern = null)
        {
            directories = null;
            invalidDirectories = null;

            // Directories are listed only when listing files succeeded. Otherwise both directory
            // outputs stay null and the method returns false.
            if (FileFolderHelper.GetFilesFromDirectory(directory, out files, out invalidFiles, out errorMessage, sortItems, searchPattern))
            {
                return FileFolderHelper.GetDirectoriesFromDirectory(directory, ref directories, ref invalidDirectories, ref errorMessage, sortItems, searchPattern);
            }

            return false;
        }

        public IFileInformation GetFileInformation(string path)
        {
            var fileInfo = new FileInfo(path);
            FileSecurity fileSecurity = null;
            if (StorageType != StorageType.NETWORK)
            {
                try
                {
                    // Access rules are read only for non-network drives. A failure leaves the
                    // security null, so the returned information carries none.
                    fileSecurity = fileInfo.GetAccessControl(System.Security.AccessControl.AccessControlSections.Access);
                }
                catch { /* ignored */ }
            }
            return new FileInformation(fileInfo, fileSecurity);
        }

        public IDirectoryInformation GetDirectoryInformation(string path)
        {
            var fileInfo = new FileInfo(path);
            DirectorySecurity ds = null;
            if (StorageType != StorageType.NETWORK)
            {
                try
                {
                    var dirInfo = new DirectoryInfo(path);
                    ds = dirInfo.GetAccessControl();
                }
                catch { /* ignored */ }
            }
            return new DirectoryInformation(fileInfo, ds);
        }

        public FileAttributes GetAttributes(string path)
        {
            return File.GetAttributes(path);
        }

        /// <summary>
        /// The result reflects only the creation and write timestamps. Failures on last access
        /// time, attributes or security are ignored and do not change it.
        /// </summary>
        public bool SetFileAttributes(string file, IFileInformation fileInformation, out Exception exception)
        {
            exception = null;
            try
            {
                File.SetCreationTimeUtc(file, fileInformation.CreationTimeUtc);
                File.SetLastWriteTimeUtc(file, fileInformation.LastWriteTimeUtc);
            }
            catch (Exception e)
            {
                exception = e;
            }
            try
            {
                File.SetLastAccessTimeUtc(file, fileInformation.LastAccessTimeUtc);
            }
            catch { /* ignored */ }
            try
            {
                File.SetAttributes(file, fileInformation.Attributes);
            }
            catch { /* ignored */ }

            if (fileInformation.Security != null)
            {
                try
                {
                    var fileInfo = new FileInfo(file);
                    fileInfo.SetAccessControl(fileInformation.Security);
                }
                catch (UnauthorizedAccessException) { } // We couldn't set the file security - this is fine
                catch { } // some other exception
            }

            return exception == null;
        }

        public string GetDirectoryName(string path)
        {
            return Path.GetDirectoryName(path);
        }

        public bool DirectoryExists(string path)
        {
            return Directory.Exists(path);
        }
        /// <summary>
        /// Looks for a destination that either already holds this file or is free. A file counts as
        /// the same when its length matches and, unless the check is skipped, its write time is
        /// within two seconds. Otherwise it tries "name (2).ext", "name (3).ext" and so on. Each
        /// candidate is built from the original fileName, so suffixes never stack. For example, if
        /// "D:\clip.mov" differs and "D:\clip (2).mov" is absent, fileName becomes "D:\clip
        /// (2).mov" and the method returns false. When renameWithoutOriginalFileName is true
        /// nothing ever matches, so this always ends on a free name.
        /// </summary>
        public bool FileExists(IFileInformation fileInformation, bool renameWithoutOriginalFileName, ref string fileName, bool skipModificationDateCheck)
        {
            string destinationPath = fileName;
            int x = 2;
            bool fileExists = false;
            while (!fileExists && File.Exists(destinationPath))
            {
                var file = new FileInfo(destinationPath);

                try
                {
                    if (!renameWithoutOriginalFileName && file.Length == fileInformation.Size
                        && (skipModificationDateCheck || DatesEqualOnLowAccuracy(file.LastWriteTimeUtc, fileInformation.LastWriteTimeUtc)))
                    {
                        fileExists = true;
                    }
                    else
                    {
                        destinationPath = Path.Combine(Path.GetDirectoryName(fileName), $"{Path.GetFileNameWithoutExtension(fileName)} ({x++}){Path.GetExtension(fileName)}");
                    }
                }
                catch
                {
                    destinationPath = Path.Combine(Path.GetDirectoryName(fileName), $"{Path.GetFileNameWithoutExtension(fileName)} ({x++}){Path.GetExtension(fileName)}");
                }
            }
            fileName = destinationPath;
            return fileExists;
        }

        private bool DatesEqualOnLowAccuracy(DateTime dateTime1, DateTime dateTime2)
        {
            // The tolerance absorbs coarse timestamp resolution, such as FAT's two-second write
            // times. The comparison is strict, so a difference of exactly two seconds counts as
            // different.
            return Math.Abs(dateTime1.Ticks - dateTime2.Ticks) < TimeSpan.TicksPerSecond * 2;
        }

        public bool ContainsFiles(string[] paths, bool recursive = false)
        {
            if (recursive)
            {
                // Depth-first search that stops at the first file found. Folders ending in
                // $RECYCLE.BIN are skipped, so their contents never count.
                foreach (var path in paths)
                {
                    if (IsFile(path))
                    {
                        return true;
                    }
                    else if (!path.EndsWith(@"$RECYCLE.BIN"))
                    {
                        FileFolderHelper.GetFilesFromDirectory(path, out string[] files, out _, out string errorMessage, false, "");
                        if (files.Length > 0)
                        {
                            return true;
                        }

                        string[] directories = null, invalidDirectories = null;
                        FileFolderHelper.GetDirectoriesFromDirectory(path, ref directories, ref invalidDirectories, ref errorMessage, false, "");
                        if (ContainsFiles(directories, true))
                        {
                            return true;
                        }
                    }
                }
                return false;
            }
            else
            {
                return FileFolderHelper.ContainsFiles(paths);
            }
        }

        public bool ContainsFiles(string[] paths, out int fileCount)
        {
            return FileFolderHelper.ContainsFiles(paths, out fileCount);
        }

        public bool ContainsFolders(string[] paths)
        {
            return FileFolderHelper.ContainsFolders(paths);
        }

        public bool ContainsFolders(string[] paths, out int folderCount)
        {
            return FileFolderHelper.ContainsFolders(paths, out folderCount);
        }

        public bool IsFile(string path)
        {
            return FileFolderHelper.IsFile(path);
        }

        public bool IsFolder(string path)
        {
            return FileFolderHelper.IsFolder(path);
        }

        public bool FileOrFolderExists(string path)
        {
            return FileFolderHelper.FileOrFolderExists(path);
        }

        public bool CreateFolderIfNotExists(string path)
        {
            return FileFolderHelper.CreateFolderIfNotExists(path);
        }

        public void CreateDirectory(IDirectoryInformation directoryInformation)
        {
            try
            {
                Directory.CreateDirectory(directoryInformation.FullPath);
                SetDirectoryAttributes(directoryInformation);
            }
            catch (Exception e)
            {
                _logger.Error($"Exception occurred in CreateDirectory, Message: {e.Message}, StackTrace: {e.StackTrace}");
                // The exception is rethrown after logging, so callers still see the failure with
                // its original stack.
                throw;
            }
        }

        public void MoveFile(string source, string destination)
        {
            // File.Move without overwrite throws when the destination already exists.
            File.Move(source, destination);
        }

        /// <summary>
        /// Gets the count of items from the specified path.
        /// </summary>
        public int GetItemCountFromPath(string path, string searchPattern = null)
        {
            return FileFolderHelper.GetItemCountFromPath(path, searchPattern);
        }

        /// <summary>
        /// Gets the common path from an array of paths.
        /// </summary>
        public string GetCommonPath(string[] paths)
        {
            return FileFolderHelper.GetCommonPath(paths);
        }

        /// <summary>
        /// Copies a file from the source to the destination.
        /// </summary>
        public bool CopyFile(string source, string destination)
        {
            try
            {
                // CopyTo without overwrite fails when the destination exists. That failure is
                // logged and reported as false.
                new FileInfo(source).CopyTo(destination);
                return true;
            }
            catch (Exception e)
            {
                _logger.Error($"Exception occurred in CopyFile, Message: {e.Message}");
            }

            return false;
        }

        public bool Delete(string path)
        {
            if (FileFolderHelper.IsFile(path))
            {
                File.Delete(path);
                return true;
            }
            else if (FileFolderHelper.IsFolder(path))
            {
                // Directory.Delete without the recursive flag removes only empty folders. A
                // non-empty folder throws.
                Directory.Delete(path);
                return true;
            }

            // Returns false when the path is neither a file nor a folder.
            return false; // path was not a folder or a file
        }

        /// <summary>
        /// Sets the attributes of a directory including timestamps and security.
        /// </summary>
        private static void SetDirectoryAttributes(IDirectoryInformation directoryInformation)
        {
            try
            {
                // All three timestamps share one try block, so if one fails the later ones are not
                // attempted.
                Directory.SetCreationTimeUtc(directoryInformation.FullPath, directoryInformation.CreationTimeUtc);
                Directory.SetLastWriteTimeUtc(directoryInformation.FullPath, directoryInformation.LastWriteTimeUtc);
                Directory.SetLastAccessTimeUtc(directoryInformation.FullPath, directoryInformation.LastAccessTimeUtc);
            }
            catch
            {
                // Ignored, as setting the timestamps is not critical for the folder operation.
            }

            try
            {
                // File.SetAttributes applies to directories too.
                File.SetAttributes(directoryInformation.FullPath, directoryInformation.Attributes);
            }
            catch
            {
                // Ignored, as setting file attributes is not critical for the folder operation.
            }

            if (directoryInformation.Security != null)
            {
                try
                {
                    var directoryInfo = new DirectoryInfo(directoryInformation.FullPath);
                    directoryInfo.SetAccessControl(directoryInformation.Security);
                }
                catch (UnauthorizedAccessException) // Could not set the directory security, but this is not considered a critical failure.
                {
                    // Safe to ignore, as setting the security is optional in this context.
                }
                catch
                {
                    // Catch any other unexpected exceptions but do not propagate.
                }
            }
        }

        public Stream GetOutputStream(string fileName, IFileInformation fileInformation, int bufferSize, bool useCache, bool randomAccess, CancellationToken cancellationToken = default)
        {
            return StreamHelper.GetOutputStream(fileName, append: true, forceCacheUse: useCache, cacheUseAppendMode: false, bufferSize, randomAccess, isPowerdrive: false);
        }

        public Stream GetStream(string fileName, FileMode fileMode, FileAccess fileAccess)
        {
            return StreamHelper.GetGeneralFileStream(fileName, fileMode, fileAccess);
        }

        public virtual string GetFullPath(string relativePath)
        {
            // Name keeps the trailing separator, for example "E:\". Combining "E:\" with
            // "Clips\a.mov" gives "E:\Clips\a.mov". Using RootPath "E:" instead would give the
            // drive-relative "E:Clips\a.mov".
            return Path.Combine(Name, relativePath);
        }

        public virtual string GetRelativePathFromRoot(string path)
        {
            // The prefix match ignores case, and leading backslashes are stripped. For example
            // "E:\Clips\a.mov" becomes "Clips\a.mov". Paths outside this drive are returned
            // unchanged.
            if (path.StartsWith(Name, StringComparison.InvariantCultureIgnoreCase))
            {
                return path.Substring(Name.Length).TrimStart(Path.DirectorySeparatorChar);
            }

            return path;
        }

        public void RalleLorSanitize()
        {
            // The task is discarded, so this returns before the operation completes and its
            // outcome is not observed here.
            _ = ServiceProvider.Instance.RalleLorManager.SanitizeDeviceAsync(RootPath);
        }

        public void RalleLorHealthCheck()
        {
            _ = ServiceProvider.Instance.RalleLorManager.HealthCheckDeviceAsync(RootPath);
        }

        public void IXDEFENSanitize()
        {
            _ = ServiceProvider.Instance.IXDEFENManager.SanitizeDeviceAsync(RootPath);
        }

        public void IXDEFENHealthCheck()
        {
            _ = ServiceProvider.Instance.IXDEFENManager.HealthCheckDeviceAsync(RootPath);
        }

        public void IXDEFENFirmwareUpdate()
        {
            _ = ServiceProvider.Instance.IXDEFENManager.FirmwareUpdateDeviceAsync(RootPath);
        }

        public void Eject()
        {
            // A second eject request while one is running is ignored.
            if (ProcessingState == StorageProcessingState.EJECTING)
            {
                return;
            }

            // The prior state is captured before switching to EJECTING, so any failure path can
            // restore it.
            var currentProcessingState = ProcessingState;

            try
            {
                // Setting EJECTING also runs SetEjectableState, which clears IsEjectable while the
                // eject is in progress.
                ProcessingState = StorageProcessingState.EJECTING;

                if (StorageType == StorageType.NETWORK)
                {
                    // The network disconnect runs synchronously, and on success the state is left
                    // as EJECTING.
                    NetworkPathHelper.DisconnectNetworkDrive(RootPath, true); // remove disconnected network path
                }
                else
                {
                    // RalleLor takes precedence over IXDEFEN, and the generic volume eject is used
                    // only when neither vendor reports support.
                    Task ejecting;
                    if (RalleLorFeatures.Supported)
                    {
                        // The vendor eject runs in the background and Eject returns at once. On
                        // success the state stays EJECTING. On failure the state is restored from
                        // a pool thread, so PropertyChanged is raised off the caller's thread. The
                        // catch below covers only the synchronous part of this method.
                        ejecting = Task.Run(async () =>
                        {
                            if (!await ServiceProvider.Instance.RalleLorManager.EjectDeviceAsync(RootPath))
                            {
                                ProcessingState = currentProcessingState;
                            }
                        });
                    }
                    else if (IXDEFENFeatures.Supported)
                    {
                        ejecting = Task.Run(async () =>
                        {
                            if (!await ServiceProvider.Instance.IXDEFENManager.EjectDeviceAsync(RootPath))
                            {
                                ProcessingState = currentProcessingState;
                            }
                        });
                    }
                    else
                    {
                        string errorMessage = string.Empty;
                        ejecting = Task.Run(() =>
                        {
                            if (!VolumeHelper.EjectDrive(RootPath, ExtendedInformation.FileSystem, ref errorMessage))
                            {
                                ProcessingState = currentProcessingState;
                            }
                        });
                    }

                    // An eject that throws is logged and restores the state, as a refused one does.
                    _ = ejecting.ContinueWith(t => { _logger.Error($"Exception occurred in Eject, Message: {t.Exception?.GetBaseException().Message}"); ProcessingState = currentProcessingState; }, TaskContinuationOptions.OnlyOnFaulted);
                }
            }
            catch
            {
                ProcessingState = currentProcessingState; // Reset the state on failure
            }
        }

        private void SetEjectableState()
        {
            var isEjectable = false;

            // Ejecting is allowed only while idle, finished or verifying. Any other processing
            // state forces IsEjectable to false.
            if (ProcessingState != StorageProcessingState.IDLE && ProcessingState != StorageProcessingState.FINISHED && ProcessingState != StorageProcessingState.VERIFICATION)
            {
                IsEjectable = false;
                return;
            }

            // The Windows system drive is never ejectable, whatever its interface.
            if (StorageType == StorageType.WINDRIVE)
            {
                IsEjectable = false;
                return;
            }

            if (ExtendedInformation != null)
            {
                // Ejectable when the interface is USB, SCSI or SATA, when the model names
                // RalleLor, or when the drive is external or network.
                if (ExtendedInformation.Interface == "USB" || ExtendedInformation.Interface == "SCSI" || ExtendedInformation.Interface == "SATA"
                    || ExtendedInformation.Model.Contains("RalleLor", StringComparison.OrdinalIgnoreCase) || StorageType == StorageType.EXTERNAL || StorageType == StorageType.NETWORK)
                {
                    isEjectable = true;
                }
            }

            IsEjectable = isEjectable;
        }

        // Determines the storage type of the drive (e.g., NETWORK, EXTERNAL, INTERNAL) based on drive information.
        private void DetermineStorageType(DriveInfo driveInfo)
        {
            // Check if the drive is categorized as a network drive.
            if (driveInfo.DriveType == DriveType.Network)
            {
                var pathToConvert = NetworkPathHelper.GetNetworkPath(RootPath);

                // A network drive is named after the last segment of its UNC path, for example
                // "\\server\media" gives "media". "root" is used when the path has no segments.
                VolumeName = pathToConvert.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? "root";

                StorageType = StorageType.NETWORK;
            }
            else
            {
                if (string.IsNullOrEmpty(driveInfo.VolumeLabel))
                {
                    // A blank volume label is shown as "UNTITLED".
                    VolumeName = "UNTITLED";
                }
                else
                {
                    VolumeName = driveInfo.VolumeLabel;
                }

                // Check if the drive is the main Windows system drive.
                if (string.Equals(Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.System)), Name))
                {
                    StorageType = StorageType.WINDRIVE;
                }
                else if (driveInfo.DriveType == DriveType.Removable)
                {
                    StorageType = StorageType.EXTERNAL;
                }
                else
                {
                    StorageType = StorageType.INTERNAL;
                }
            }
        }
    }
}
