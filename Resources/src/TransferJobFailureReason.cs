/*
 * Reasons a whole transfer job failed. They overlap the per-file reasons and add DIRECTORYERROR,
 * INDEXINGERROR and WRITE_PROTECTED.
 */
namespace Resources.Types
{
	public enum TransferJobFailureReason
	{
		DIRECTORYERROR,
		FILENOTFOUND,
		CHECKPOINTFAILED_HW,
		CHECKPOINTFAILED_MHL,
		VERIFICATIONFAILED,
		PERMISSIONDENIED,
		CANCELED,
		TIMEOUT,
		DEVICENOTREADY,
		IOERROR,
		INDEXINGERROR,
		WRITE_PROTECTED,
		OTHER,
		// named so by the engine's jobs (IBusinessLogic/ExecutionLogic)
		DestinationDiskFull,
		/// <summary>
		/// Members are numbered in declared order, so inserting a member above this point renumbers
		/// these.
		/// </summary>
		DestinationStorageWriteFailure,
		DestinationStructureCreationFailed,
		DestinationWriteError,
		FatalException,
		FileStructureCreationFailed,
		FunctionFailure,
		MhlTransferFailure,
		PathLengthProblems,
		SourceStorageError
	}
}
