/*
 * Empty exception type; catching InternetException catches this one too.
 */
namespace wyDay.TF
{
	public class InternetTimeoutException : InternetException
	{
	}
}
