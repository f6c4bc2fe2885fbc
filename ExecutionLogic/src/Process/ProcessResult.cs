using IBusinessLogic.Entities.Hash;
using Resources.Types ;
using FenleNex.Win.SharedDependencies.StorageBrowser.FileSystemInfo;
using System ;

namespace ExecutionLogic.Process
{
    /// <summary>
    /// Common base for results, holding the source path and an optional message.
    /// </summary>
    public abstract class ProcessResultBase : IBusinessLogic.Entities.Process.IProcessResult
    {
        public string ? Source { get; set; }

        public string ? Message { get; set; }
    }

    // Copy File
    public class CopyFileResultBase : ProcessResultBase
    {
        public CopyFileResultBase(IFileInformation? fileInformation, string? destination, long bytesProcessed)
        {
            FileInformation = fileInformation;
            // Source is null when no FileInformation is given.
            Source = fileInformation?.FullPath;
            Destination = destination;

            BytesProcessed = bytesProcessed;
        }

        // filled in post-copy
        public HashValues HashValues = new();

        /// <summary>
        /// Size of the bytes processed
        /// </summary>
        public long BytesProcessed;

        /// <summary>
        /// Full Destination target
        /// </summary>
        public string ? Destination;

        /// <summary>
        /// The Source FileInformation
        /// </summary>
        public IFileInformation? FileInformation;

        /// <summary>
        /// The status of the file post transfer
        /// </summary>
        public PostTransferFileStatus FileStatus;

        // Had to add another hashing to this class because of the possibility of
        // comparing the current checksum format with the old one that is already
        // stored in viz.
        public string[]? LegacyChecksums;
    }

    /// <summary>
    /// This subclass has the same fields as its base; the interface is what marks it as a success.
    /// </summary>
    public class CopyFileResultSucces : CopyFileResultBase , IBusinessLogic.Entities.Process.IProcessSucces
    {
        public CopyFileResultSucces(IFileInformation? fileInformation , string? destination , long bytesProcessed) : base(fileInformation , destination , bytesProcessed)
        {
        }
    }

    // Generic for Copy & Paste
    public class CopyDirectoryResultBase : ProcessResultBase
    {
        public CopyDirectoryResultBase(IDirectoryInformation directoryInformation)
        {
            DirectoryInformation = directoryInformation;
            // The null-conditional here allows a null directory; Source is then null.
            Source = directoryInformation?.FullPath;
        }

        private IDirectoryInformation DirectoryInformation;
    }

    // Copy Directory
    public class CopyDirectoryResultSucces : CopyDirectoryResultBase, IBusinessLogic.Entities.Process.IProcessSucces
    {
        public CopyDirectoryResultSucces(IDirectoryInformation directoryInformation, string destination) : base(directoryInformation)
        {
            Destination = destination;
        }

        public string Destination;
    }

    public class CopyDirectoryResultFailure : CopyDirectoryResultBase, IBusinessLogic.Entities.Process.IProcessFailure
    {
        public CopyDirectoryResultFailure(IDirectoryInformation directoryInformation, string destination, Resources.Types.CopyDirectoryFailureReason reason , string message = "" , int errorNumber = -1) : base(directoryInformation)
        {
            // Source is set again here with the same value the base constructor already assigned.
            Source = directoryInformation?.FullPath;
            Destination = destination;
            Reason = reason;
            Message = message;
            ErrorNumber = errorNumber;
        }

        /// <summary>
        /// Failure reason
        /// </summary>
        public CopyDirectoryFailureReason Reason;

        /// <summary>
        /// Full Destination target
        /// </summary>
        public string Destination;

        /// <summary>
        /// Win32 error code gotten during copying file
        /// </summary>
        public int ErrorNumber;
    }

    // Copy File
    public class CopyFileResultFailure : CopyFileResultBase, IBusinessLogic.Entities.Process.IProcessFailure
    {
        /// <summary>
        /// An errorNumber of -1 means no Win32 code was recorded; the message defaults to empty.
        /// </summary>
        public CopyFileResultFailure(IFileInformation ? fileInformation, string ? destination, long bytesProcessed, CopyFileFailureReason reason , bool failedOnSource , string message = "" , int errorNumber = -1):base(fileInformation, destination, bytesProcessed)
        {
            Reason = reason;
            FailedOnSource = failedOnSource;
            Message = message;
            ErrorNumber = errorNumber;
        }

        /// <summary>
        /// Failure reason
        /// </summary>
        public CopyFileFailureReason Reason;

        /// <summary>
        /// Check whether the failure was on source or target
        /// </summary>
        public bool FailedOnSource;

        /// <summary>
        /// Win32 error code gotten during copying file
        /// </summary>
        public int ErrorNumber;
    }

    // Verification
    public class VerificationResultBase : ProcessResultBase
    {
        /// <summary>
        /// The expected values and the measured hash are filled in by the caller after
        /// construction.
        /// </summary>
        public VerificationResultBase()
        {
        }

        public long ExpectedFileSize
        {
            get;set;
        }

        public string? ExpectedHash
        {
            get;set;
        }

        public DateTime CreationDate
        {
            get;set;
        }

        public DateTime ModificationDate
        {
            get;set;
        }

        public string ? Hash;
        public long BytesProcessed;
        public HashTypeEnum HashType;
    }

    public class VerificationResultSucces : VerificationResultBase, IBusinessLogic.Entities.Process.IProcessSucces
    {
        /// <summary>
        /// Only the message is set here; the sizes, hashes and dates are assigned afterwards.
        /// </summary>
        public VerificationResultSucces(string message = "")
        {
            Message = message;
        }
    }

    public class VerificationResultFailure : VerificationResultBase, IBusinessLogic.Entities.Process.IProcessFailure
    {
        /// <summary>
        /// The reason is required; Extension and the expected values are set afterwards.
        /// </summary>
        public VerificationResultFailure(VerificationFailureReason reason, string message = "")
        {
            Reason = reason;
            Message = message;
        }

        /// <summary>
        /// Failure reason
        /// </summary>
        public VerificationFailureReason Reason;

        public string? Extension
        {
            get;set;
        }
    }

    // Repair
    public class RepairResultSucces : ProcessResultBase, IBusinessLogic.Entities.Process.IProcessSucces
    {
        /// <summary>
        /// A successful repair carries no extra data.
        /// </summary>
        public RepairResultSucces()
        {
        }
    }

    public class RepairResultFailure : ProcessResultBase, IBusinessLogic.Entities.Process.IProcessFailure
    {
        /// <summary>
        /// A failed repair records its reason and an optional message.
        /// </summary>
        public RepairResultFailure(RepairFailureReason reason, string message = "")
        {
            Reason = reason;
            Message = message;
        }

        /// <summary>
        /// Failure reason
        /// </summary>
        public RepairFailureReason Reason;
    }
}
