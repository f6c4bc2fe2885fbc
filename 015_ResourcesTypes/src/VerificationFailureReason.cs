namespace Resources.Types
{
	/// <summary>
	/// Per-file reasons a verification failed.
	/// </summary>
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
		OTHER
	}
}
