/*
 * Which phase a transfer is in: TRANSFER or VERIFICATION.
 */
namespace Resources.Types
{
	public enum TransferProcessState
	{
		TRANSFER,
		VERIFICATION
	}
}
