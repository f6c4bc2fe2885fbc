/*
 * Empty exception type; it is caught by a handler for TurboFloatException.
 */
namespace wyDay.TF
{
	public class UsernameNotAllowedException : TurboFloatException
	{
	}
}
