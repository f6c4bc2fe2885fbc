/*
 * What the engine is doing: idle, or one of four kinds of work.
 */
namespace Resources.Types
{
	public enum EngineState
	{
		IDLE,
		TRANSFER,
		REPAIR,
		VERIFICATION,
		MHL_VERIFICATION
	}
}
