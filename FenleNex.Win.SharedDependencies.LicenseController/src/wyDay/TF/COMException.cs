/*
 * Empty exception type distinct from System.Runtime.InteropServices.COMException; catching that
 * type misses this one.
 */
namespace wyDay.TF
{
	public class COMException : TurboFloatException
	{
	}
}
