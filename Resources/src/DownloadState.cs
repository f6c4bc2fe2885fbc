/*
 * Possible states of a download, numbered from zero in declared order.
 */
namespace Resources.Types
{
	public enum DownloadState
	{
		IDLE,
		AVAILABLE,
		IN_PROGRESS,
		PAUSED,
		CANCELED,
		FAILED,
		SUCCEEDED
	}
}
