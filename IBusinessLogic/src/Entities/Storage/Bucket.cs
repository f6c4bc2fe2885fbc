using HedgeEnabled.JsonModel;
using Service.DriveVendors.IXDEFEN;
using Service.DriveVendors.RalleLor;
using Resources;
using Resources.Types;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using OffShootSettings;
using FenleNex.Win.SharedDependencies.Utilities.StringExtensions;
using FenleNex.Win.SharedDependencies.Utilities.Hardware;
using FenleNex.Win.SharedDependencies.S3Controller.Client;
using FenleNex.Win.SharedDependencies.S3Controller.Indexing;
using FenleNex.Win.SharedDependencies.StorageBrowser.FileSystemInfo;
using FenleNex.Win.SharedDependencies.StorageBrowser.Indexing;

namespace IBusinessLogic.Entities.Storage;

/// <summary>
/// Exposes one S3 bucket as IStorage. Paths may start with the bucket name, and file versus folder
/// is decided only by whether the path has an extension.
/// </summary>
public class Bucket : IStorage, IStorageContainer
{
    private string _url;
    private string _accessKey;
    private string _secretKey;
    private string _region;
    private bool _usePathStyle;
    private IS3Client _indexS3Client;
    private string _optionalPath;
    private string _volumeName;
    private long _bytesAvailable;
    private long _totalBytesOfData;
    private StorageProcessingState _processingState;
    private bool _isNew;

    private static readonly ILog _logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType!);

    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// Notifies listeners/observers of property changes.
    /// </summary>
    /// <param name="propertyName">Name of changed property.</param>
    private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
    #region Properties
    /// <summary>
    /// A new S3Root is built on every read, so a changed OptionalPath takes effect on the next
    /// access.
    /// </summary>
    public IIndexRoot IndexRoot => new S3Root(_indexS3Client, OptionalPath);
    public string Identifier { get; }
    public string Name { get; private set; }
    public string RootPath { get; private set; }
    public long ReservedNumberOfBytes { get; set; }
    public long TotalBytesSize { get; private set; }
    /// <summary>
    /// ExtendedInformation is set in the constructor with AccessType.Normal, so this is false
    /// unless ExtendedInformation is null.
    /// </summary>
    public bool WriteProtected => ExtendedInformation == null || ExtendedInformation.Access == FenleNex.Win.SharedDependencies.Utilities.Hardware.AccessType.ReadOnly;
    public StorageType StorageType => StorageType.S3;
    public S3ProviderType S3Provider { get; private set; }
    public HedgeEnabledModel HedgeEnabled { get; }
    public FenleNex.Win.SharedDependencies.Utilities.Hardware.ExtendedStorageInformation ExtendedInformation { get; }
    public bool IsEjectable => false;
    /// <summary>
    /// Built fresh on every read, so it picks up credentials replaced by UpdateBucket and the
    /// current concurrency and part-size settings.
    /// </summary>
    public IStreamProvider StreamProvider => new S3StreamProvider(_url, Name, _accessKey, _secretKey, _usePathStyle, _region, SettingProvider.Instance.GetValue<int>("CloudIntegrationConcurrency"), SettingProvider.Instance.GetValue<int>("CloudIntegrationPartSize"));
    public RalleLorFeatures RalleLorFeatures => new RalleLorFeatures(false, false, RalleLorMediaType.UKNOWN);
    public IXDEFENFeatures IXDEFENFeatures => new IXDEFENFeatures(null);
    
    /// <summary>
    /// Gets display name for UI. 
    /// </summary>
    public string Label => "Placeholder";
    public StorageContainerType Type => StorageContainerType.S3;
    public bool RenamePossible => false;
    /// <summary>
    /// A null value is allowed; GetRelativePathFromRoot treats it as an empty prefix.
    /// </summary>
    public string OptionalPath
    {
        get => _optionalPath;
        set
        {
            if (_optionalPath != value)
            {
                _optionalPath = value;
                NotifyPropertyChanged();
            }
        }
    }
    public string VolumeName
    {
        get => _volumeName;
        set
        {
            // The value is trimmed before comparing and storing, so a null value throws
            // NullReferenceException.
            if (_volumeName != value.Trim())
            {
                _volumeName = value.Trim();
                NotifyPropertyChanged();
            }
        }
    }
    public long BytesAvailable
    {
        get => _bytesAvailable;
        set
        {
            if (_bytesAvailable != value)
            {
                _bytesAvailable = value;
                // Derived value, e.g. TotalBytesSize 1000 and 400 available gives 600.
                // TotalBytesOfData raises its own change notification before this property does.
                TotalBytesOfData = TotalBytesSize - BytesAvailable;
                NotifyPropertyChanged();
            }
        }
    }
    public long TotalBytesOfData
    {
        get => _totalBytesOfData;
        private set
        {
            if (_totalBytesOfData != value)
            {
                _totalBytesOfData = value;
                NotifyPropertyChanged();
            }
        }
    }
    public StorageProcessingState ProcessingState
    {
        get => _processingState;
        set
        {
            if (_processingState != value)
            {
                _processingState = value;
                NotifyPropertyChanged();
            }
        }
    }
    public bool IsNew
    {
        get => _isNew;
        set
        {
            if (_isNew != value)
            {
                _isNew = value;
                NotifyPropertyChanged();
            }
        }
    }
    #endregion

    /// <param name="id">Id will be created from url and bucket.</param>
    public Bucket(string id, S3ProviderType s3Provider, string endpoint, string bucket, bool usePathStyle, string optionalPath, string label, string accessKey, string secretKey, string region)
    {
        // Identifier must be assigned before GetExtendedInformation runs, because that call reads
        // it.
        Identifier = id;
        S3Provider = s3Provider;
        _url = endpoint;
        Name = bucket;
        OptionalPath = optionalPath;
        RootPath = string.Empty;
        // If both label and bucket are null, the VolumeName setter throws.
        VolumeName = label ?? bucket;
        _accessKey = accessKey;
        _secretKey = secretKey;
        _region = region;
        _usePathStyle = usePathStyle;

        ExtendedInformation = GetExtendedInformation();
        HedgeEnabled = new HedgeEnabledModel(bucket);
        // The index client is built here and rebuilt by UpdateBucket, so listing and existence
        // checks use the current endpoint and credentials, as StreamProvider does.
        _indexS3Client = S3ClientProvider.GetS3Client(endpoint, bucket, accessKey, secretKey, usePathStyle, region);
        // Written to the field, bypassing the setter, so TotalBytesOfData is not recomputed and no
        // notification is raised.
        _bytesAvailable = long.MaxValue;
    }

    /// <summary>
    /// Identifier, S3Provider, HedgeEnabled and ExtendedInformation keep their constructor values.
    /// </summary>
    public void UpdateBucket(string endpoint, string bucket, bool usePathStyle, string optionalPath, string label, string accessKey, string secretKey, string region)
    {
        _url = endpoint;
        Name = bucket;
        RootPath = string.Empty;
        VolumeName = label ?? bucket;
        OptionalPath = optionalPath;
        _accessKey = accessKey;
        _secretKey = secretKey;
        _region = region;
        _usePathStyle = usePathStyle;
        _indexS3Client = S3ClientProvider.GetS3Client(endpoint, bucket, accessKey, secretKey, usePathStyle, region);
    }

    /// <summary>
    /// Removes a leading bucket name (case-insensitive) and leading backslashes, e.g. Name "media"
    /// and "media\clips\a.mov" give "clips\a.mov".
    /// </summary>
    public string GetFullPath(string relativePath)
    {
        if (relativePath.StartsWith(Name, StringComparison.InvariantCultureIgnoreCase)
            && (relativePath.Length == Name.Length || relativePath[Name.Length] == '\\' || relativePath[Name.Length] == '/'))
        {
            return relativePath.Substring(Name.Length).TrimStart('\\');
        }
        return relativePath.TrimStart('\\');
    }

    /// <summary>
    /// The first OptionalPath.Length characters are removed without checking that they match, so
    /// the path must begin with OptionalPath once the bucket name is stripped. For example, with
    /// OptionalPath "projects", "media\projects\day1" becomes "day1". A shorter remainder throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    public string GetRelativePathFromRoot(string path)
    {
        return GetFullPath(path).Remove(0, OptionalPath?.Length ?? 0).TrimStart('\\');
    }

    private ExtendedStorageInformation GetExtendedInformation()
    {
        return new ExtendedStorageInformation(AccessType.Normal, "S3", "HTTPS", Identifier, "ObjectStorage");
    }

    public void Eject()
    {
        // not ejectable
    }

    public async Task<long> IndexSize(string[] paths, CancellationTokenSource cancellationTokenSource)
    {
        return long.MaxValue;
    }

    /// <summary>
    /// Get files and directories in a directory path.
    /// </summary>
    /// <param name="directory">Path of the directory to list.</param>
    /// <param name="files">The found files.</param>
    /// <param name="directories">The found directories.</param>
    /// <param name="invalidFiles">The invalid files.</param>
    /// <param name="invalidDirectories">The invalid directories.</param>
    /// <param name="errorMessage">Filled with error message if directory cannot be accessed (or not exists).</param>
    /// <param name="sortItems">The directory list will be sorted if <c>true</c> (otherwise it won't be sorted).</param>
    /// <param name="searchPattern">Files will be filtered by the provided <see cref="searchPattern"/>. Only works properly if containing at most 1 star.</param>
    /// <returns>True if directory is accessible.</returns>
    public bool GetItemsFromDirectory(string directory, out string[] files, out string[] directories, out string[] invalidFiles, out string[] invalidDirectories, out string errorMessage, bool sortItems = false, string searchPattern = null)
    {
        return _indexS3Client.GetItemsFromDirectory(directory.TrimStartAny(StringComparison.InvariantCultureIgnoreCase, Name), out files, out directories, out invalidFiles, out invalidDirectories, out errorMessage, sortItems, searchPattern);
    }

    /// <summary>
    /// Get detailed information of the specified file.
    /// </summary>
    /// <param name="path">Path of file.</param>
    /// <returns>Information about the file if found, otherwise <c> null </c>.</returns>
    public IFileInformation? GetFileInformation(string path)
    {
        // The path is passed through unchanged; unlike listing, no bucket name is removed here.
        return _indexS3Client.GetFileInformation(path);
    }

    /// <summary>
    /// Get directory information.
    /// </summary>
    /// <param name="path">Path of directory.</param>
    /// <returns>If found: the information object; else: <c>null</c>.</returns>
    public IDirectoryInformation? GetDirectoryInformation(string path)
    {
        // Reports every path as existing without asking the bucket; DirectoryExists queries the
        // client instead.
        var directoryInformation = new DirectoryInformation(path)
        {
            Exists = true
        };

        return directoryInformation;
    }

    /// <summary>
    /// Get the <see cref="FileAttributes"/>/>.
    /// </summary>
    /// <param name="path">Path to file or folder.</param>
    /// <returns><see cref="FileAttributes"/>.</returns>
    public FileAttributes GetAttributes(string path)
    {
        // A path without an extension is returned as a directory without any lookup, so
        // extension-less objects count as folders.
        if (string.IsNullOrEmpty(Path.GetExtension(path)))
        {
            return FileAttributes.Directory;
        }

        return GetFileInformation(path).Attributes;
    }

    /// <summary>
    /// Set file attributes.
    /// </summary>
    /// <param name="file">Full path to the file.</param>
    /// <param name="fileInformation">File attributes to set.</param>
    /// <param name="exception">Value is filled if an exception happens. In success case the value is <c> null </c>.</param>
    /// <returns><c> True </c> if attributes could be set successfully, <c> false </c> otherwise.</returns>
    public bool SetFileAttributes(string file, IFileInformation fileInformation, out Exception exception)
    {
        exception = null;
        return true;
    }
    public string GetDirectoryName(string path)
    {
        // Null or empty input gives null.
        if (string.IsNullOrEmpty(path))
        {
            return null;
        }

        return Path.GetDirectoryName(path);
    }

    public bool DirectoryExists(string path)
    {
        var directory = _indexS3Client.GetDirectoryInformation(path);
        // The client may return null for a missing directory; both null and Exists == false mean
        // absent.
        return directory != null && directory.Exists;
    }

    private bool FileExists(string fileName, out IFileInformation fileInformation)
    {
        // Only a non-null result counts as existing; size and date are not looked at here.
        fileInformation = GetFileInformation(fileName);
        return fileInformation != null;
    }

    /// <summary>
    /// Check if the given file already exists. If so then adjust the file name until it doesn't exist.
    /// </summary>
    /// <param name="fileInformation">Information of the file that may exist.</param>
    /// <param name="renameWithoutOriginalFileName">
    /// <c> True </c> if the file should be renamed (without the original name), independent of the
    /// fact a file with the same name exists or not (e.g. in case of share you don't want override
    /// exiting files even if they were created with the same name by different users).
    /// </param>
    /// <param name="fileName">The path where the file is going to move to. Filled with the changed value in case the file was renamed.</param>
    /// <param name="skipModificationDateCheck">True if the last-write-time comparison should be skipped (if file name and size are the same).</param>
    /// <returns><c> True </c> if a file with the same name and size, but different last-write-time exists.</returns>
    public bool FileExists(IFileInformation fileInformation, bool renameWithoutOriginalFileName, ref string fileName, bool skipModificationDateCheck)
    {
        // Each candidate name is built from the original fileName, so suffixes do not stack:
        // "clips\a.mov", then "clips\a (2).mov", then "clips\a (3).mov". The loop stops at the
        // first free name or the first matching file.
        string tempFileName = fileName;

        // Starts at 2 so the first alternative reads " (2)".
        int count = 2;
        bool fileModificationDateUpToDate = false;
        while (!fileModificationDateUpToDate && FileExists(tempFileName, out var existingFileInformation))
        {
            // Modification dates might be slightly different for uploaded files, therefore we need to compare with a tolerance.
            try
            {
                // A match needs the same size and write times strictly less than 2 seconds apart,
                // e.g. 1.9 s matches and 2.0 s does not. LastWriteTimeUtc of DateTime.MinValue
                // means no known date and only matches when the date check is skipped. When true
                // is returned, fileName is the existing file's name.
                if (!renameWithoutOriginalFileName && existingFileInformation.Size == fileInformation.Size && (skipModificationDateCheck || (existingFileInformation.LastWriteTimeUtc != DateTime.MinValue && DatesEqualOnLowAccuracy(existingFileInformation.LastWriteTimeUtc, fileInformation.LastWriteTimeUtc))))
                {
                    fileModificationDateUpToDate = true;
                }
                else
                {
                    tempFileName = $"{System.IO.Path.GetDirectoryName(fileName).TrimEnd('\\')}\\{System.IO.Path.GetFileNameWithoutExtension(fileName)} ({count++}){System.IO.Path.GetExtension(fileName)}";
                }
            }
            catch
            {
                // Any exception while comparing counts as a mismatch and moves on to the next
                // candidate name.
                tempFileName = $"{System.IO.Path.GetDirectoryName(fileName).TrimEnd('\\')}\\{System.IO.Path.GetFileNameWithoutExtension(fileName)} ({count++}){System.IO.Path.GetExtension(fileName)}";
            }
        }

        fileName = tempFileName;
        return fileModificationDateUpToDate;
    }

    /// <summary>
    /// Check if at least one of the items is a file.
    /// </summary>
    /// <param name="paths">Any file or folder paths.</param>
    /// <param name="recursive">
    /// <c> True </c> to check all sub directories, too, <c> false </c> to check only the provided
    /// items.
    /// </param>
    /// <returns><c> True </c> if at least one file found, <c> false </c> otherwise.</returns>
    public bool ContainsFiles(string[] paths, bool recursive = false)
    {
        if (!recursive)
        {
            // Decided by extension only; no bucket requests are made.
            return paths.Any(IsFile);
        }
        else
        {
            foreach (var path in paths)
            {
                if (IsFile(path))
                {
                    return true;
                }

                if (_indexS3Client.GetItemsFromDirectory(path, out var dirFiles, out var dirFolders, out var notAccessibleFiles, out var notAccessibleFolders, out var errorMessage))
                {
                    if (dirFiles != null && dirFiles.Length > 0)
                    {
                        return true;
                    }

                    if (dirFolders != null && dirFolders.Length > 0 && ContainsFiles(dirFolders.Select(d => Path.Combine(path, d)).ToArray(), true))
                    {
                        return true;
                    }
                }

                continue;
            }

            return false;
        }
    }

    /// <summary>
    /// Check if at least one of the items is a file.
    /// </summary>
    /// <param name="paths">Any file or folder paths.</param>
    /// <returns><c> True </c> if at least one file found, <c> false </c> otherwise.</returns>
    public bool ContainsFiles(string[] paths, out int fileCount)
    {
        // Counts by extension only; no bucket requests are made.
        fileCount = paths.Count(path => IsFile(path));
        return fileCount > 0;
    }

    /// <summary>
    /// Check if at least one of the items is a folder.
    /// </summary>
    /// <param name="paths">Any file or folder paths.</param>
    /// <returns><c> True </c> if at least one folder found, <c> false </c> otherwise.</returns>
    public bool ContainsFolders(string[] paths)
    {
        return paths.Any(path => IsFolder(path));
    }

    /// <summary>
    /// Check if at least one of the items is a folder.
    /// </summary>
    /// <param name="paths">Any file or folder paths.</param>
    /// <returns><c> True </c> if at least one folder found, <c> false </c> otherwise.</returns>
    public bool ContainsFolders(string[] paths, out int folderCount)
    {
        folderCount = paths.Count(path => IsFolder(path));
        return folderCount > 0;
    }

    /// <summary>
    /// Check if a path belongs to a file.
    /// </summary>
    /// <param name="path">The path to check.</param>
    /// <returns><c> True </c> if the path belongs to a file, <c> false </c> if the path is a directory.</returns>
    public bool IsFile(string path)
    {
        return !string.IsNullOrEmpty(Path.GetExtension(path));

    }

    /// <summary>
    /// Check if a path belongs to a folder.
    /// </summary>
    /// <param name="path">The path to check.</param>
    /// <returns><c> True </c> if the path belongs to a folder, <c> false </c> if the path is a filesystem-file.</returns>
    public bool IsFolder(string path)
    {
        return !IsFile(path);
    }
    /// <summary>
    /// Check if a path folder or file exists.
    /// </summary>
    /// <param name="path">The path to check.</param>
    /// <returns><c> True </c> if the path belongs to a folder or an existing file, <c> false </c> otherwise.</returns>
    public bool FileOrFolderExists(string path)
    {
        // An extension-less path counts as existing without a lookup; only files are checked
        // against the bucket.
        return IsFolder(path) || GetFileInformation(path) != null;
    }

    /// <summary>
    /// Create an empty folder, if it doesn't exist yet.
    /// </summary>
    /// <param name="path">Path of the folder to create.</param>
    /// <returns><c> True </c> if the folder could be created (or already exist), otherwise <c> false </c>.</returns>
    public bool CreateFolderIfNotExists(string path)
    {
        return true;
    }

    /// <summary>
    /// Create directory.
    /// </summary>
    /// <param name="directoryInformation">Directory to create.</param>
    public void CreateDirectory(IDirectoryInformation directoryInformation)
    {
        return;
    }

    /// <summary>
    /// Move file synchronously.
    /// </summary>
    /// <param name="source">Source path.</param>
    /// <param name="destination">Destination path.</param>
    public void MoveFile(string source, string destination)
    {
        throw new NotSupportedException();
    }
    /// <summary>
    /// Get the number of items in a directory.
    /// </summary>
    /// <param name="path">Directory to check.</param>
    /// <returns>Number of files in the path (using a depth of one).</returns>
    public int GetItemCountFromPath(string path, string searchPattern = null)
    {
        // Only files one level deep are counted and folders are ignored. A failed listing also
        // gives 0, so 0 does not tell an empty folder from an inaccessible one.
        if (_indexS3Client.GetItemsFromDirectory(path, out var dirFiles, out _, out _, out _, out _, false, searchPattern))
        {
            if (dirFiles == null)
            {
                return 0;
            }
            else
            {
                return dirFiles.Length;
            }
        }
        else
        {
            return 0;
        }
    }

    /// <summary>
    /// Get the root path of a collection of paths. If the paths start differently, for example
    /// "Src\Files\A" and "Src\Files\B", the common path will be "Src\Files". If the collection
    /// only contains one path being a file, then the folder of that file will be returned.
    /// </summary>
    /// <param name="paths">The paths to check.</param>
    /// <returns>Common path.</returns>
    public string GetCommonPath(string[] paths)
    {
        // Null input gives null.
        string commonPath = null;
        if (paths != null)
        {
            // A single file gives its folder, e.g. "Src\Files\a.mov" gives "Src\Files".
            if (paths.Length == 1 && IsFile(paths[0]))
            {
                commonPath = System.IO.Path.GetDirectoryName(paths[0]);

            }
            else
            {
                // S3 paths use '/'
                var splitPaths = paths.Select(path => path.Split(new[] { System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar })).ToList();
                // Min throws InvalidOperationException on an empty array, so at least one path is
                // required.
                var minLength = splitPaths.Min(a => a.Length);

                int i;
                for (i = 0; i < minLength; ++i)
                {
                    var newReference = splitPaths[0][i];
                    // Segments compare case-insensitively, and both separators split.
                    // "Src\Files\A" and "src/files/B" give "Src\Files", joined with the platform
                    // separator and in the first path's casing.
                    if (splitPaths.Any(part => !string.Equals(part[i], newReference, StringComparison.OrdinalIgnoreCase)))
                    {
                        break;
                    }
                }

                commonPath = string.Join(System.IO.Path.DirectorySeparatorChar.ToString(), splitPaths[0].Take(i));
            }
        }

        return commonPath;
    }

    /// <summary>
    /// Copy file synchronously.
    /// </summary>
    /// <param name="source">Source path.</param>
    /// <param name="destination">Destination path.</param>
    /// <returns><c> True </c> if the file is copied successfully, <c> false </c> otherwise.</returns>
    public bool CopyFile(string source, string destination)
    {
        // Task.Run moves the upload to the thread pool, so blocking on Result does not wait on a
        // captured context such as the WPF UI thread. A failure surfaces as AggregateException.
        return Task.Run(async () => await _indexS3Client.UploadFile(source, destination, new FileInformation(source)).ConfigureAwait(false)).Result;
    }

    /// <summary>
    /// Delete the file or directory with the specified path.
    /// </summary>
    /// <param name="path">File or directory to delete.</param>
    /// <returns><c> True </c> if the file or directory could be deleted.</returns>
    public bool Delete(string path)
    {
        return false;
    }

    /// <summary>
    /// Check if the two specified <see cref="DateTime"/> values are equal, but with reduced accuracy.
    /// </summary>
    /// <param name="dateTime1">The first <see cref="DateTime"/> to compare.</param>
    /// <param name="dateTime2">The second <see cref="DateTime"/> to compare.</param>
    /// <returns><c> True </c> if the values are equal with reduced accuracy, <c> false </c> otherwise.</returns>
    private bool DatesEqualOnLowAccuracy(DateTime dateTime1, DateTime dateTime2)
    {
        // 1 second equals 10,000,000 ticks, so 2 seconds are 20,000,000 which is configured here.
        return Math.Abs(dateTime1.Ticks - dateTime2.Ticks) < 20000000;
    }
}
