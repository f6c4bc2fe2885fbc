/*
 * Exception type that carries only a message and adds no fields.
 */
namespace wyDay.TurboActivate
{
    public class TurboActivateException : System.Exception
    {
        public TurboActivateException(string message) : base (message) {}
    }
}
