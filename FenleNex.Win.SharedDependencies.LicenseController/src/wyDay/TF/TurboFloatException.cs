/*
 * Empty base exception type; sixteen of the types here derive from it directly.
 */
namespace wyDay.TF
{
	public class TurboFloatException : System.Exception
	{
	}
}
