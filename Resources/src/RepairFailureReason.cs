/*
 * Why a repair failed; only NOSOURCEAVAILABLE is absent from VerificationFailureReason.
 */
namespace Resources.Types
{
	public enum  RepairFailureReason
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
		NOSOURCEAVAILABLE
	}
}
