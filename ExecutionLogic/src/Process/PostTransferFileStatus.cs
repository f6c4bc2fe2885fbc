namespace ExecutionLogic.Process
{
	/// <summary>
	/// The status of the status of the transfer for a toplevel object after the launch of a new verification.
	/// </summary>
	public enum PostTransferFileStatus
	{
		/// <summary>
		/// A top-level object that is no longer found at the destination.
		/// </summary>
		MISSING,
        MODIFIED,
        ACCEPTED,
        REJECTED
    }
}
