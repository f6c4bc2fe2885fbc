/*
 * Empty exception type; the only constructor is the implicit parameterless one.
 */
namespace wyDay.TF
{
	public class NoFreeLeasesException : TurboFloatException
	{
	}
}
