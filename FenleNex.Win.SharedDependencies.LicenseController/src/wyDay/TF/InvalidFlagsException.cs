/*
 * Empty exception type; callers can tell it apart only by its type.
 */
namespace wyDay.TF
{
	public class InvalidFlagsException : TurboFloatException
	{
	}
}
