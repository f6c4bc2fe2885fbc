/*
 * Lists why copying one file failed or was skipped. The upper-case members each carry a
 * Description attribute with readable text, while the mixed-case members after them carry none. No
 * values are set explicitly, so each member's number is its position counted from zero, and
 * inserting a member in the middle renumbers every member after it.
 */
using System.ComponentModel;

namespace Resources.Types
{
    public enum CopyFileFailureReason
    {
        [Description("file not found")]
        FILENOTFOUND,
        /// <summary>
        /// The three hash-mismatch reasons differ only in what was compared: two reads of the
        /// source, the source against an MHL, or the source against the destination.
        /// </summary>
        [Description("hash mismatch on 2 source reads")]
        CHECKPOINTFAILED_HW,
        [Description("hash mismatch on source and mhl")]
        CHECKPOINTFAILED_MHL,
        [Description("hash mismatch on source and destination")]
        VERIFICATIONFAILED,
        [Description("permission denied")]
        PERMISSIONDENIED,
        [Description("canceled")]
        CANCELED,
        [Description("timeout on file transfer")]
        TIMEOUT,
        [Description("device not ready")]
        DEVICENOTREADY,
        [Description("io error")]
        IOERROR,
        [Description("corrupted")]
        CORRUPTED,
        [Description("source indexing failed")]
        INDEXINGFAILED,
        [Description("unknown")]
        OTHER,
        [Description("filtered")]
        FILTERED,
        [Description("limited by 1 GB limit")]
        LIMITED,
        /// <summary>
        /// The SKIPPED_ and DESTINATIONFILE_ members describe how an existing destination file
        /// compares to the source, not an I/O error.
        /// </summary>
        [Description("destination file is older")]
        SKIPPED_DESTINATION_OLDER,
        [Description("destination file is newer")]
        SKIPPED_DESTINATION_NEWER,
        [Description("destination file exists")]
        DESTINATIONFILE_EXISTS,
        [Description("destination file equals source")]
        DESTINATIONFILE_EQUALS,
        // named so by the engine's jobs (IBusinessLogic/ExecutionLogic)
        AccessDeniedFatal,
        AccessUnknown,
        DiskWriteError,
        DriveReadOnly,
        ExceededMaximumPathLength,
        FailedMHLLocation,
        FailedOnConfiguration,
        FailedOnSource,
        FunctionFailed,
        InconsistentFileSize,
        InsufficientMemory,
        InvalidSyntax,
        MediaMissing,
        NetworkDisconnect,
        ProcessLock,
        StorageError,
        UnhandledException
    }
}
