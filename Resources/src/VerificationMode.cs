using System.ComponentModel;

namespace Resources.Types
{
	/// <summary>
	/// Description holds the user-facing label. BACKUP and ARCHIVE share labels with
	/// CheckpointMode.
	/// </summary>
	public enum  VerificationMode
	{
		[Description("Transfer")]
		TRANSFER, // let a backup collection finish and then verify destination(s) on files just written
		[Description("Source")]
		BACKUP, // continuously verify source, when job is complete verify destination(s)
		[Description("Source & Destination")]
		ARCHIVE, // after transfer finished, verify both source and destination
		// named so by the engine's jobs (IBusinessLogic/ExecutionLogic)
		ChecksumVerificationEnabled,
		MHLVerificationEnabled
	}
}
