/*
 * Declares a result with a settable source string and a settable message string.
 */
namespace IBusinessLogic.Entities.Process
{
   public interface IProcessResult
   {
      string Source { get; set; }
      string Message { get; set; }
   }
}
