namespace Resources.Types
{
	/// <summary>
	/// Enum of all potential reasons for verification job failures. 
	/// </summary>
	public enum VerificationJobFailureReason
	{
		VERIFICATIONFAILED,
		PERMISSIONDENIED,
		CANCELED,
		FILENOTFOUND,
		OTHER
	}
}
