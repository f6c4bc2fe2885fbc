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
		STOPPED,
		// named so by the engine's jobs (IBusinessLogic/ExecutionLogic)
		None,
		Waiting,
		Copy,
		Verification,
		Rolling_Back,
		Rolled_Back,
		Rolled_Back_Others_Failed,
		Failed_Rolling_Back,
		Completed,
		Aborted,
		Skipped,
		CREATED,
		EXECUTING,
		FINISHED,
		ActiveTransfer,
		Idle,
		Warning,
		INITIAL,
		NEW,
		RUNNING,
		DISCARDED,
		COMPLETED_WITH_ERRORS
	}
}
