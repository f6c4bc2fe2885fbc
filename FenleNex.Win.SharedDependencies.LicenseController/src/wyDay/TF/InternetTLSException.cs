/*
 * Empty exception type; catching InternetException also catches this one.
 */
namespace wyDay.TF
{
	public class InternetTLSException : InternetException
	{
	}
}
