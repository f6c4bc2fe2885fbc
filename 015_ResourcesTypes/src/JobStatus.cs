namespace Resources.Types
{
	/// <summary>
	/// States for transfer and verification jobs.
	/// </summary>
    public enum JobStatus
	{
		QUEUED,
		STARTED,
		INDEXING,
		PROCESSING,
		PAUSED,
		CANCELING,
		CANCELED,
		FINISHING,
		FAILED,
		SUCCEEDED,
		COMPLETED_WITH_WARNINGS,
		LIMITED,
		STOPPED
	}
}
