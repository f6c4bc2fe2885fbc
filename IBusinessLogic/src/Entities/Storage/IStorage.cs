/*
 * Declares a storage that inherits every IFileSystem operation. It adds identity, a root path,
 * size figures, flags such as write protection and ejectability, a storage type and a processing
 * state. Streams come through IStreamProvider, and vendor features are exposed as separate
 * properties. StorageType and StorageProcessingState list the kinds of storage and the work a
 * storage is busy with.
 */
using System.Threading;
using System.Threading.Tasks;
using IBusinessLogic.Entities.FileSystem;
using FenleNex.Win.SharedDependencies.StorageBrowser.FileSystemInfo;
using System.ComponentModel;
using System.IO;
using HedgeEnabled.JsonModel;
using Service.DriveVendors.IXDEFEN;
using Service.DriveVendors.RalleLor;
using FenleNex.Win.SharedDependencies.Utilities.Hardware;
namespace IBusinessLogic.Entities.Storage
{
    public interface IStorage : IFileSystem, INotifyPropertyChanged
    {
        string Identifier { get; }
        string Name { get; }
        string VolumeName { get; set; }

        string RootPath { get; }
        /// <summary>
        /// ReservedNumberOfBytes and BytesAvailable are settable, while the total sizes are
        /// read-only.
        /// </summary>
        long ReservedNumberOfBytes { get; set; }
        long TotalBytesSize { get; }
        long BytesAvailable { get; set; }
        long TotalBytesOfData { get; }

        bool WriteProtected { get; }
        bool IsEjectable { get; }
        bool IsNew { get; set; }
        bool RenamePossible { get; }

        StorageType StorageType { get; }
        StorageProcessingState ProcessingState { get; set; }

        HedgeEnabledModel HedgeEnabled { get; }
        ExtendedStorageInformation ExtendedInformation { get; }

        IStreamProvider StreamProvider { get; }


        RalleLorFeatures RalleLorFeatures { get; }
        IXDEFENFeatures IXDEFENFeatures { get; }

        void Eject();

        /// <summary>
        /// Runs asynchronously, returns a long and takes a CancellationTokenSource rather than a
        /// token.
        /// </summary>
        Task<long> IndexSize(string[] paths, CancellationTokenSource cancellationTokenSource);

        /// <summary>
        /// GetFullPath and GetRelativePathFromRoot convert between paths relative to the root and
        /// full paths.
        /// </summary>
        string GetFullPath(string relativePath);
        string GetRelativePathFromRoot(string path);

    }

    public enum StorageType
    {
        WINDRIVE,
        INTERNAL,
        EXTERNAL,
        NETWORK,
        S3,
        MHL,
        Tape
    }

    public enum StorageProcessingState
    {
        IDLE,
        TRANSFER,
        VERIFICATION,
        REPAIR,
        FINISHED,
        EJECTING,
        MHL_VERIFCATION,
        METADATA_EXTRACTION
    }

    public interface IStreamProvider
    {
        /// <summary>
        /// Takes a buffer size and flags for caching and random access. The cancellation token
        /// defaults to none.
        /// </summary>
        Stream GetOutputStream(string fileName, IFileInformation fileInformation, int bufferSize, bool useCache, bool randomAccess, CancellationToken cancellationToken = default);
        /// <summary>
        /// An explicit public modifier on an interface member is allowed and matches the default
        /// access.
        /// </summary>
        public Stream GetStream(string fileName, FileMode fileMode, FileAccess fileAccess);
    }


    /// <summary>
    /// Has two values: a single folder or a collection.
    /// </summary>
    public enum SelectionType
    {
        SINGLEFOLDER,
        COLLECTION
    }
}
