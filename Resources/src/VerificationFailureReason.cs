/*
 * Why a verification failed; the first nine members match RepairFailureReason by both name and
 * position.
 */
namespace Resources.Types
{
	public enum VerificationFailureReason
	{
		FILENOTFOUND,
		VERIFICATIONFAILED,
		PERMISSIONDENIED,
		CANCELED,
		TIMEOUT,
		DEVICENOTREADY,
		IOERROR,
		CORRUPTED,
		OTHER,
		// named so by the engine's jobs (IBusinessLogic/ExecutionLogic)
		CONSTRAINT_CHANGED,
		/// <summary>
		/// Some reasons below are close in meaning, such as ChecksumError and HASH_MISMATCH, but
		/// each is a separate value.
		/// </summary>
		ChecksumError,
		DIdNOT_MODIFIED,
		Different,
		Empty,
		FileMissing,
		HASH_MISMATCH,
		Missing,
		NO_FILE_FOUND,
		NetworkDisconnect,
		NotVerified,
		NotifyFile,
		OS,
		ProcessLock,
		ReadError,
		ResourceFork,
		SiblingMHLIncomplete,
		UnSupportedHashType,
		UnhandledException
	}
}
