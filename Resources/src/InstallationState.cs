/*
 * States of an installation, numbered from zero in declared order.
 */
namespace Resources.Types
{
	public enum InstallationState
	{
		IDLE,
		IN_PROGRESS,
		CANCELED,
		FAILED,
		SUCCEEDED
	}
}
