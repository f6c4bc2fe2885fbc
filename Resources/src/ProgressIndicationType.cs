/*
 * What a progress display shows: bytes copied, speed or ETA.
 */
namespace Resources.Types
{
	public enum ProgressIndicationType
	{
		BYTESCOPIED,
		SPEED,
		ETA
	}
}
