/*
 * Declares a process item identified by a long index.
 */
namespace IBusinessLogic.Entities.Process
{
    public interface IProcess
    {
        long Index { get; }
    }
}
